/*
 * Checks each transferred tax of each concept against the formula implied by its TipoFactor.
 * Exempt entries must have no TasaOCuota and a zero Importe. Every other TipoFactor value is
 * treated as Tasa or Cuota: it must carry a TasaOCuota, and its Importe must match Base times that
 * rate under ToleranciaDecimal.AproximadamenteIgual. All problems across all concepts are gathered
 * into one Fatal result with joined messages and per-entry detail dictionaries.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-003: cada Traslado en cada Concepto debe ser consistente con su TipoFactor:
/// - Exento    → TasaOCuota ausente e Importe = 0
/// - Tasa /    → Importe = Base × TasaOCuota (±0.01)
///   Cuota
/// </summary>
public sealed class ReglaImporteTrasladoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-003";
    public string Descripcion => "Cada Traslado por concepto debe cumplir la fórmula del TipoFactor (Tasa/Cuota/Exento) con tolerancia ±0.01.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only when at least one concept carries a traslado, so an invoice with no transferred
    /// taxes is never reported here.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Conceptos.Count > 0
        && ctx.Factura.Conceptos.Any(c => c.ImpuestosTrasladados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object?>>();

        for (var ci = 0; ci < f.Conceptos.Count; ci++)
        {
            var c = f.Conceptos[ci];
            for (var ti = 0; ti < c.ImpuestosTrasladados.Count; ti++)
            {
                var t = c.ImpuestosTrasladados[ti];

                // This comparison ignores case, so "exento" or "EXENTO" also take the exempt path.
                if (string.Equals(t.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase))
                {
                    // Both exempt conditions are checked before reporting, so one entry that has a
                    // rate and a nonzero amount yields a single message naming both problems.
                    var sub = new List<string>();
                    if (t.TasaOCuota.HasValue)
                        sub.Add($"TasaOCuota={t.TasaOCuota} debería estar ausente");
                    if (t.Importe != 0m)
                        sub.Add($"Importe={t.Importe} debería ser 0");

                    if (sub.Count > 0)
                    {
                        fallas.Add($"Concepto[{ci}].Traslado[{ti}] (Exento): {string.Join("; ", sub)}.");
                        // A missing TasaOCuota is stored as the string "null", so the detail
                        // dictionary always holds a printable value under "tasaOCuota".
                        detalle.Add(new Dictionary<string, object?>
                        {
                            ["indiceConcepto"] = ci,
                            ["indiceTraslado"] = ti,
                            ["tipoFactor"] = t.TipoFactor,
                            ["tasaOCuota"] = (object?)t.TasaOCuota ?? "null",
                            ["importe"] = t.Importe,
                        });
                    }
                    // The exempt path ends here whether or not it failed, so the formula below
                    // never runs for exempt entries.
                    continue;
                }

                // Tasa / Cuota
                if (t.TasaOCuota is null)
                {
                    // Without a rate there is nothing to multiply, so the entry is reported with a
                    // "tasaOCuotaAusente" flag and the formula check is skipped.
                    fallas.Add($"Concepto[{ci}].Traslado[{ti}] ({t.TipoFactor}): TasaOCuota es obligatorio cuando TipoFactor no es Exento.");
                    detalle.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = ci,
                        ["indiceTraslado"] = ti,
                        ["tipoFactor"] = t.TipoFactor,
                        ["tasaOCuotaAusente"] = true,
                    });
                    continue;
                }

                var baseGravable = t.Base;
                var tasa = t.TasaOCuota.Value;
                // Computed without rounding: for example Base 100.00 × TasaOCuota 0.160000 gives
                // 16.00, so a declared 16.00 matches while a declared 15.00 would report a
                // difference of 1.0000.
                var esperado = baseGravable * tasa;

                if (!ToleranciaDecimal.AproximadamenteIgual(t.Importe, esperado))
                {
                    var diff = Math.Abs(t.Importe - esperado);
                    fallas.Add(
                        $"Concepto[{ci}].Traslado[{ti}] ({t.TipoFactor}): Importe={t.Importe} no coincide con Base=" +
                        $"{baseGravable} × TasaOCuota={t.TasaOCuota.Value} = {esperado} (diferencia {diff:F4}).");
                    detalle.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = ci,
                        ["indiceTraslado"] = ti,
                        ["tipoFactor"] = t.TipoFactor,
                        ["base"] = baseGravable,
                        ["tasaOCuota"] = t.TasaOCuota.Value,
                        ["importeDeclarado"] = t.Importe,
                        ["importeCalculado"] = esperado,
                        ["diferencia"] = diff,
                    });
                }
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Hay {fallas.Count} traslado(s) con fórmula inconsistente: " + string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado",
            new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
            });
    }
}
