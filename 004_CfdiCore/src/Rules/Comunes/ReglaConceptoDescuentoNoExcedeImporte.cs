/*
 * Flags every concept whose Descuento exceeds its Importe by more than the standard tolerance.
 * AplicaA applies only when at least one concept has a positive discount, and Validar relies on
 * that when it dereferences the list. Validar does not stop at the first problem. It collects a
 * message and a details dictionary for each offending concept, then returns a single fatal failure
 * that joins them all.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-DES-002: El Descuento del Concepto no puede exceder su Importe (con tolerancia
/// ±0.01 para redondeo por múltiples decimales). Sólo aplica a comprobantes que tienen
/// Conceptos con campo Descuento (Factura, Traslado, Documento) y cuando
/// al menos un concepto trae Descuento > 0.
/// </summary>
public sealed class ReglaConceptoDescuentoNoExcedeImporte : IReglaSat
{
    public string Codigo => "CFDI40-COM-DES-002";
    public string Descripcion => "El Descuento de cada concepto no puede exceder su Importe (tolerancia ±0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx);
        return conceptos is not null && conceptos.Count > 0 && conceptos.Any(c => c.Descuento > 0m);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx);
        var fallas = new List<string>();
        var detalles = new List<Dictionary<string, object>>();

        for (var i = 0; i < conceptos!.Count; i++)
        {
            var c = conceptos[i];
            // Zero and negative discounts are skipped, which matches the test in AplicaA.
            if (c.Descuento <= 0m)
            {
                continue;
            }

            var diferencia = c.Importe - c.Descuento;
            // The comparison is strict, so a difference exactly equal to minus the tolerance still
            // passes. For example, Importe 100 with Descuento 50 gives +50, which passes.
            if (diferencia < -ToleranciaDecimal.ToleranciaEstandar)
            {
                // Indices here and in detalles are zero-based, unlike the one-based concept
                // numbers used by the key-format rules.
                fallas.Add($"Concepto[{i}] Descuento={c.Descuento:F4} excede Importe={c.Importe:F4} " +
                           $"por {Math.Abs(diferencia):F4} (tolerancia ±{0.01m:F2}).");
                detalles.Add(new Dictionary<string, object>
                {
                    ["indiceConcepto"] = i,
                    ["importe"] = c.Importe,
                    ["descuento"] = c.Descuento,
                    ["diferencia"] = diferencia,
                });
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con Descuento > Importe: " + string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@Descuento",
            new Dictionary<string, object>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalles,
            });
    }

    /// <summary>
    /// Pago returns null, so no discount check is ever made for payment documents.
    /// </summary>
    private static IReadOnlyList<ConceptoDto>? ObtenerConceptos(ContextoCfdi ctx) =>
        ctx.Tipo switch
        {
            TipoComprobante.Factura => ctx.Factura?.Conceptos,
            TipoComprobante.Traslado => ctx.Traslado?.Conceptos,
            TipoComprobante.Documento => ctx.Documento?.Conceptos,
            _ => null,
        };
}
