/*
 * Checks each withholding on a factura's concepts whose TipoFactor is exactly "Tasa". For each
 * one, the declared Importe, rounded to two decimals, must match Base times TasaOCuota rounded the
 * same way. AplicaA gates Validar: Validar uses ctx.Factura with the null-forgiving operator and
 * relies on AplicaA having confirmed a factura with withholdings. Every mismatch is recorded with
 * its concept and withholding indices. A single Fatal result reports the count, shows the first
 * mismatch in the message and lists all of them under datos.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// SAT CFDI40123: cuando <c>Retencion.TipoFactor='Tasa'</c>, el importe debe cuadrar con
/// <c>Base × TasaOCuota</c>.
/// </summary>
public sealed class ReglaRetencionImporteCuadraConTasa : IReglaSat
{
    public string Codigo => "CFDI40-F-RET-001";

    public string Descripcion =>
        "Retencion.Importe = round(Base × TasaOCuota, 2) cuando TipoFactor=Tasa.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura)
        {
            return false;
        }

        return ctx.Factura is not null
            && ctx.Factura.Conceptos.Any(c => c.ImpuestosRetenidos.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<Dictionary<string, object?>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            for (var j = 0; j < concepto.ImpuestosRetenidos.Count; j++)
            {
                var r = concepto.ImpuestosRetenidos[j];
                // The comparison is ordinal, so "Cuota", "Exento" or a differently cased "tasa"
                // skips the line rather than failing it.
                var esTasa = string.Equals(r.TipoFactor, "Tasa", StringComparison.Ordinal);
                if (!esTasa)
                {
                    continue;
                }

                // A Tasa line with no TasaOCuota is skipped, not reported, so a missing rate never
                // reaches the arithmetic below.
                if (!r.TasaOCuota.HasValue)
                {
                    continue;
                }

                // Both sides are rounded half away from zero before the tolerance check. For
                // example, Base 100 at 0.106667 gives 10.6667, which becomes 10.67, and a declared
                // 10.665 also rounds to 10.67.
                var esperado = Math.Round(r.Base * r.TasaOCuota.Value, 2, MidpointRounding.AwayFromZero);
                var importeRedondeado = Math.Round(r.Importe, 2, MidpointRounding.AwayFromZero);

                if (!ToleranciaDecimal.AproximadamenteIgual(importeRedondeado, esperado))
                {
                    var diferencia = Math.Abs(importeRedondeado - esperado);
                    fallas.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["indiceRetencion"] = j,
                        ["impuesto"] = r.Clave,
                        ["base"] = r.Base,
                        ["tasa"] = r.TasaOCuota.Value,
                        ["importe"] = r.Importe,
                        ["esperado"] = esperado,
                        ["diferencia"] = diferencia,
                    });
                }
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // fallas holds at least one entry here because the empty case returned above, so fallas[0]
        // always exists; only that first mismatch appears in the message.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje:
                $"Hay {fallas.Count} Retencion(es) con Importe que no cuadra Base×Tasa " +
                $"(ej. Concepto[{fallas[0]["indiceConcepto"]}] {fallas[0]["impuesto"]}: " +
                $"importe={fallas[0]["importe"]}, esperado={fallas[0]["esperado"]}).",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion/@Importe",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas,
            });
    }
}
