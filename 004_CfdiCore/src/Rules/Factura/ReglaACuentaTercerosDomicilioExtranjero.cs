/*
 * Checks, for Factura documents, that each concept billed on behalf of a third party whose RFC is
 * XEXX010101000 carries a third-party fiscal address equal to the document's LugarExpedicion.
 * AplicaA lets Validar run only when at least one such concept exists, so Validar can assume
 * Factura is non-null. Validar stops at the first mismatching concept and returns one fatal
 * failure with both addresses in its data; if no concept mismatches it returns Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-ACT-003: RFC genérico extranjero exige DomicilioFiscalACuentaTerceros = LugarExpedicion.
/// </summary>
public sealed class ReglaACuentaTercerosDomicilioExtranjero : IReglaSat
{
    public string Codigo => "CFDI40-F-ACT-003";
    public string Descripcion => "Si RfcACuentaTerceros = XEXX010101000, DomicilioFiscalACuentaTerceros = LugarExpedicion.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The RFC test ignores case, so "xexx010101000" also triggers the rule; it must stay the same
    /// as the test in Validar.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is not null
           && ctx.Factura.Conceptos.Any(c => c.AcuentaTerceros is not null &&
               string.Equals(c.AcuentaTerceros.Rfc, "XEXX010101000", StringComparison.OrdinalIgnoreCase));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        foreach (var c in f.Conceptos)
        {
            var a = c.AcuentaTerceros;
            if (a is null) continue;

            if (!string.Equals(a.Rfc, "XEXX010101000", StringComparison.OrdinalIgnoreCase)) continue;

            // The address comparison is ordinal and case-sensitive: "06600" against "06600 "
            // fails, a null DomicilioFiscal against a non-null LugarExpedicion fails, and both
            // null passes.
            if (!string.Equals(a.DomicilioFiscal, f.LugarExpedicion, StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"RfcACuentaTerceros es genérico extranjero pero " +
                    $"DomicilioFiscalACuentaTerceros='{a.DomicilioFiscal}' ≠ " +
                    $"LugarExpedicion='{f.LugarExpedicion}'.",
                    xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:ACuentaTerceros/@DomicilioFiscalACuentaTerceros",
                    datos: new Dictionary<string, object?>
                    {
                        ["domicilioFiscalACuentaTerceros"] = a.DomicilioFiscal ?? string.Empty,
                        ["lugarExpedicion"] = f.LugarExpedicion ?? string.Empty
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
