/*
 * Checks that a declared Comprobante.Confirmacion is exactly five ASCII letters or digits. AplicaA
 * selects only invoices whose value is non-blank, so Validar only runs on present values and
 * returns Ok or a fatal failure with the value and its length.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaConfirmacionFormato : IReglaSat
{
    /// <summary>
    /// Culture-invariant so that matching does not depend on the thread culture.
    /// </summary>
    private static readonly Regex Formato = new(@"^[0-9A-Za-z]{5}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public string Codigo => "CFDI40-F-CONF-001";
    public string Descripcion => "Comprobante.Confirmacion, si se declara, debe ser 5 caracteres alfanuméricos.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is { Confirmacion: not null and var c }
           && !string.IsNullOrWhiteSpace(c);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // The fallback is defensive, because AplicaA already guaranteed a non-null value.
        var valor = factura.Confirmacion ?? string.Empty;

        // No trimming is done, so " AB12C" (6 characters) fails even though it contains five valid
        // characters.
        if (Formato.IsMatch(valor))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Comprobante.Confirmacion='{valor}' no cumple t_Confirmacion: " +
            "debe ser exactamente 5 caracteres alfanuméricos [0-9a-zA-Z].",
            "/cfdi:Comprobante/@Confirmacion",
            new Dictionary<string, object?>
            {
                ["confirmacion"] = valor,
                ["longitud"] = valor.Length,
            });
    }
}
