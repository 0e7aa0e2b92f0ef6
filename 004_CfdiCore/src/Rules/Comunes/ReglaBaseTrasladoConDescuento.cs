/*
 * Checks the tax bases on concepts that carry a discount in a Factura, Traslado or Documento. Each
 * transferred tax must have a base of Importe minus Descuento, and IVA at TipoFactor Tasa also
 * adds the sum of that concept's IEPS amounts. AplicaA and Validar read concepts through the same
 * ObtenerConceptos switch, so a rule run only starts when at least one concept has both a discount
 * and transferred taxes. Every mismatching tax is collected, and all of them are reported in a
 * single Fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla que verifica que las bases de los impuestos trasladados sean
/// consistentes con el descuento a nivel concepto:
///
/// <list type="bullet">
///   <item><description>
///     Traslado de IVA con TipoFactor Tasa: la base debe ser
///     <c>Importe - Descuento + IEPS</c> del concepto (cascade SAT).
///   </description></item>
///   <item><description>
///     Cualquier otro traslado: la base debe ser <c>Importe - Descuento</c>.
///   </description></item>
/// </list>
/// </summary>
public sealed class ReglaBaseTrasladoConDescuento : IReglaSat
{
    public string Codigo => "CFDI40-COM-IMP-005";
    public string Descripcion => "Con descuento por concepto, las bases de traslado deben restar el descuento (cascade IEPS→IVA).";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx);
        return conceptos is { Count: > 0 }
            && conceptos.Any(c => c.Descuento > 0m && c.ImpuestosTrasladados.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving operator relies on AplicaA having returned true, which only happens
        // when this list is non-null and has items.
        var conceptos = ObtenerConceptos(ctx)!;
        var fallas = new List<string>();
        var fallasDetalle = new List<Dictionary<string, object?>>();

        for (var i = 0; i < conceptos.Count; i++)
        {
            var concepto = conceptos[i];
            // Concepts without a discount, or without transferred taxes, are skipped. Their bases
            // are not checked by this rule.
            if (concepto.Descuento <= 0m || concepto.ImpuestosTrasladados.Count == 0) continue;

            var baseSinDescuento = concepto.Importe - concepto.Descuento;
            // This is computed once per concept. It filters on Clave only, so IEPS amounts of any
            // TipoFactor add to the IVA base.
            var sumaIepsConcepto = concepto.ImpuestosTrasladados
                .Where(t => t.Clave == Tax.Ieps)
                .Sum(t => t.Importe);

            for (var j = 0; j < concepto.ImpuestosTrasladados.Count; j++)
            {
                var traslado = concepto.ImpuestosTrasladados[j];
                // Example: Importe 100, Descuento 10, IEPS 8 gives 98 as the expected IVA Tasa
                // base and 90 as the expected IEPS base. IVA with another TipoFactor falls to the
                // 90 branch. TipoFactor is compared ignoring case.
                var baseEsperada = traslado.Clave == Tax.Iva
                    && string.Equals(traslado.TipoFactor, TipoFactorSat.Tasa, StringComparison.OrdinalIgnoreCase)
                    ? baseSinDescuento + sumaIepsConcepto
                    : baseSinDescuento;

                if (!ToleranciaDecimal.AproximadamenteIgual(traslado.Base, baseEsperada))
                {
                    // A positive diff means the declared base is larger than expected. The message
                    // prints only the absolute value, while datos keeps the sign.
                    var diff = traslado.Base - baseEsperada;
                    fallas.Add(
                        $"Concepto[{i}].Traslado[{j}] (Clave={traslado.Clave}, TipoFactor={traslado.TipoFactor}): " +
                        $"Base={traslado.Base:F4} no coincide con esperada={baseEsperada:F4} " +
                        $"(diferencia {System.Math.Abs(diff):F4}).");
                    fallasDetalle.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["indiceTraslado"] = j,
                        ["clave"] = traslado.Clave,
                        ["tipoFactor"] = traslado.TipoFactor,
                        ["importeConcepto"] = concepto.Importe,
                        ["descuentoConcepto"] = concepto.Descuento,
                        ["sumaIepsConcepto"] = sumaIepsConcepto,
                        ["baseDeclarada"] = traslado.Base,
                        ["baseEsperada"] = baseEsperada,
                        ["diferencia"] = diff,
                    });
                }
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        // The xpath points at every traslado Base attribute. The exact concept and tax indexes
        // appear only in datos.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} traslado(s) con base incompatible con el descuento: " +
                     string.Join(" | ", fallas),
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado/@Base",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallasDetalle,
            });
    }

    /// <summary>
    /// Pago and any other type yield null, so AplicaA is false for them.
    /// </summary>
    private static IReadOnlyList<ConceptoDto>? ObtenerConceptos(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.Conceptos,
        TipoComprobante.Traslado => ctx.Traslado?.Conceptos,
        TipoComprobante.Documento => ctx.Documento?.Conceptos,
        _ => null,
    };
}
