/*
 * Requires that any Factura concept whose third-party RFC equals XEXX010101000, ignoring case,
 * declares RegimenFiscal "616". AplicaA runs the rule only when such a concept exists. Validar
 * skips concepts without third-party data or with another RFC, and returns a fatal failure for the
 * first one whose regime differs, otherwise Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-ACT-004: RFC genérico extranjero exige RegimenFiscalACuentaTerceros = «616».
/// </summary>
public sealed class ReglaACuentaTercerosRegimenExtranjero : IReglaSat
{
    public string Codigo => "CFDI40-F-ACT-004";
    public string Descripcion => "Si RfcACuentaTerceros = XEXX010101000, RegimenFiscalACuentaTerceros = 616.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Compared ordinally, so " 616" or a null regime fails; the failure data records a null regime
    /// as an empty string.
    /// </summary>
    private const string RegimenSinObligaciones = "616";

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

            // This is the same case-insensitive RFC test as in AplicaA; if only one of them
            // changes, the rule could apply and then find no concept to check.
            if (!string.Equals(a.Rfc, "XEXX010101000", StringComparison.OrdinalIgnoreCase)) continue;

            if (!string.Equals(a.RegimenFiscal, RegimenSinObligaciones, StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    "RfcACuentaTerceros es genérico extranjero pero " +
                    $"RegimenFiscalACuentaTerceros='{a.RegimenFiscal}' ≠ '616'.",
                    xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:ACuentaTerceros/@RegimenFiscalACuentaTerceros",
                    datos: new Dictionary<string, object?>
                    {
                        ["regimenFiscalACuentaTerceros"] = a.RegimenFiscal ?? string.Empty
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
