/*
 * Finds transferred tax lines on concepts whose TipoFactor is exactly Tasa or Cuota but whose
 * TasaOCuota is null. Validar scans every transfer of every concept and, for each offending line,
 * builds a readable message plus a parallel detail dictionary. It returns one fatal result holding
 * the count, the joined messages and the detail list. Withholdings and comprobante-level transfers
 * are not inspected by this rule.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-016 — todo Concepto.Impuestos.Traslados[] con
/// <c>TipoFactor = "Tasa"</c> (o <c>"Cuota"</c>) DEBE incluir el atributo obligatorio
/// <c>TasaOCuota</c>. Si falta, el C-14.0.0 lo rechaza por XSD.
/// </summary>
public sealed class ReglaTrasladoTasaCuotaConTasaOCuota : IReglaSat
{
    /// <summary>
    /// Matching is ordinal and case-sensitive, so a TipoFactor of Exento, or a Tasa or Cuota value
    /// in different casing, skips the TasaOCuota check entirely.
    /// </summary>
    private static readonly HashSet<string> TipoFactorConTasaOCuota = new(StringComparer.Ordinal)
    {
        "Tasa", "Cuota"
    };

    public string Codigo => "CFDI40-F-IMP-016";
    public string Descripcion =>
        "Traslado de concepto con TipoFactor Tasa/Cuota debe declarar TasaOCuota.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule applies only if some concept has at least one transfer, so Validar always has at
    /// least one line to scan.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        ctx.Factura.Conceptos.Any(c => c.ImpuestosTrasladados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var fallas = new List<string>();
        var detalles = new List<Dictionary<string, object?>>();

        for (int cIdx = 0; cIdx < ctx.Factura!.Conceptos.Count; cIdx++)
        {
            var concepto = ctx.Factura.Conceptos[cIdx];
            for (int tIdx = 0; tIdx < concepto.ImpuestosTrasladados.Count; tIdx++)
            {
                var t = concepto.ImpuestosTrasladados[tIdx];
                if (!TipoFactorConTasaOCuota.Contains(t.TipoFactor)) continue;
                if (t.TasaOCuota is null)
                {
                    fallas.Add($"Conceptos[{cIdx}] Traslado[{tIdx}] Clave={t.Clave} " +
                               $"TipoFactor={t.TipoFactor} no declara TasaOCuota.");
                    // The indices are kept in each detail entry so a caller can locate the exact
                    // line. Example: the first transfer of the third concept yields indiceConcepto
                    // 2 and indiceTraslado 0.
                    detalles.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = cIdx,
                        ["indiceTraslado"] = tIdx,
                        ["clave"] = t.Clave,
                        ["tipoFactor"] = t.TipoFactor
                    });
                }
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Hay {fallas.Count} traslado(s) con TipoFactor Tasa/Cuota sin " +
            $"TasaOCuota: {string.Join(" | ", fallas)}",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/" +
                   "cfdi:Traslados/cfdi:Traslado/@TasaOCuota",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalles
            });
    }
}
