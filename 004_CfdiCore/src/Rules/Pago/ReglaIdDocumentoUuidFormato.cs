/*
 * Checks that every related document's IdDocumento, across all payments, has the 8-4-4-4-12
 * hexadecimal UUID layout, and fails on the first one that does not.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaIdDocumentoUuidFormato : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-002";
    public string Descripcion => "IdDocumento de DoctoRelacionado debe ser UUID.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Accepts upper- or lower-case hex digits with hyphens in fixed places, as in a 36-character
    /// value like "0f8fad5b-d9cb-469f-a165-70867728950e"; it does not check the version or variant
    /// digits. It is compiled once and shared by all instances.
    /// </summary>
    private static readonly Regex UuidRegex = new(
        @"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$",
        RegexOptions.Compiled);

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            for (int d = 0; d < p.DocumentosRelacionados.Count; d++)
            {
                var dr = p.DocumentosRelacionados[d];
                // The blank check comes first, so IsMatch is never called with null; a null id is
                // reported as "(null)" in datos.
                if (string.IsNullOrWhiteSpace(dr.IdDocumento)
                    || !UuidRegex.IsMatch(dr.IdDocumento))
                {
                    return ResultadoRegla.Falla(
                        Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{d + 1}: IdDocumento '{dr.IdDocumento}' no es UUID válido.",
                        xpath: null,
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"]   = d + 1,
                            ["idDocumento"] = dr.IdDocumento ?? "(null)"
                        });
                }
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
