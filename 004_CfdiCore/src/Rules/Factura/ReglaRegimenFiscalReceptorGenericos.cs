/*
 * Requires the receptor regime to be 616, and runs only when the receptor RFC is one of the two
 * generic values. The regime is trimmed and then compared ordinally. Any other value, including a
 * missing one, yields a single Fatal Falla that carries the RFC, the trimmed regime and the
 * expected key.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-REG-005 — Para los RFC genéricos el régimen fiscal del receptor DEBE ser <c>"616"</c>
/// (<em>Sin obligaciones fiscales</em>).
/// </summary>
public sealed class ReglaRegimenFiscalReceptorGenericos : IReglaSat
{
    /// <summary>
    /// The key is compared ordinally, so it must match these three digits exactly once trimmed.
    /// </summary>
    private const string RegimenEsperado = "616";

    public string Codigo => "CFDI40-F-REG-005";
    public string Descripcion => "RegimenFiscalReceptor debe ser '616' cuando el RFC Receptor es genérico (XAXX/XEXX).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null)
        {
            return false;
        }
        var rfc = ctx.Factura.Receptor.Rfc;
        // The comparison uses the raw RFC exactly, so a null, lowercase or padded RFC makes the
        // rule not apply.
        return rfc == "XAXX010101000" || rfc == "XEXX010101000";
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // The regime is trimmed before comparing, so " 616 " passes, while null becomes empty and
        // fails.
        var regimen = factura.Receptor.RegimenFiscalReceptor?.Trim() ?? string.Empty;
        var ok = string.Equals(regimen, RegimenEsperado, StringComparison.Ordinal);

        if (ok)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The message and the data report the trimmed regime, not the raw attribute.
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"RegimenFiscalReceptor='{regimen}' debe ser '{RegimenEsperado}' cuando el RFC " +
                     $"Receptor es genérico ({factura.Receptor.Rfc}).",
            xpath: "/cfdi:Comprobante/cfdi:Receptor/@RegimenFiscalReceptor",
            datos: new Dictionary<string, object>
            {
                ["rfcReceptor"] = factura.Receptor.Rfc,
                ["regimenFiscalReceptor"] = regimen,
                ["regimenEsperado"] = RegimenEsperado
            });
    }
}
