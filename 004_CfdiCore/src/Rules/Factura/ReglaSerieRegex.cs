/*
 * Validates a factura's Serie against a source-generated, anchored regular expression; on a
 * mismatch it fails Fatal with the value and its length.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using System.Text.RegularExpressions;

namespace Cfdi.Core.Rules.Factura;

public sealed partial class ReglaSerieRegex : IReglaSat
{
    public string Codigo => "CFDI40-F-SER-001";

    public string Descripcion => "Serie debe matchear regex SAT t_SerieFolio (1..25 chars alfanum + Ñ + & . , - / ( )).";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura)
        {
            return false;
        }

        // A null or empty Serie skips the rule entirely, which is what lets Validar dereference
        // Serie with the null-forgiving operator.
        return ctx.Factura is not null && !string.IsNullOrEmpty(ctx.Factura.Serie);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var serie = ctx.Factura!.Serie!;

        if (SerieFolio().IsMatch(serie))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"Serie '{serie}' no respeta la sintaxis SAT t_SerieFolio.",
            xpath: "/cfdi:Comprobante/@Serie",
            datos: new Dictionary<string, object?>
            {
                ["serie"] = serie,
                ["longitud"] = serie.Length,
            });
    }

    /// <summary>
    /// Accepts 1 to 25 characters drawn from ASCII letters, Ñ/ñ, digits and &amp; , . ( ) - /. For
    /// example, "A-01" matches, but "A 01" fails on the space, and accented vowels also fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-zÑñ0-9&,.()\\-/]{1,25}$")]
    private static partial Regex SerieFolio();
}
