/*
 * Checks that each tax transfer declared at the Comprobante level has a Base equal to the summed
 * Base of the matching Concepto-level transfers. Concept transfers are first grouped by (Clave,
 * TipoFactor, TasaOCuota), and each group's Base total is rounded to two decimals, away from zero.
 * The loop then looks up each aggregate transfer by the same key. It fails if the key is missing
 * or if the two bases differ beyond ToleranciaDecimal. It returns on the first failure it finds.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Para cada <c>Traslado</c> (por Clave+TipoFactor+TasaOCuota) en el nivel
/// Comprobante, la suma de las <c>Base</c> de los Traslados que lo cubren en
/// cada Concepto debe coincidir con la <c>Base</c> del Traslado agregado.
/// SAT CFDI40146.
///
/// Bloquea cuando el PAC reclasifica los impuestos a nivel comprobante sin
/// ajustar los conceptos.
/// </summary>
public sealed class ReglaBaseTrasladoAgregadoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-018";
    public string Descripcion => "Comprobante.Impuestos.Trasladados[i].Base = Σ Conceptos por (Clave, Factor, Tasa).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule is skipped when the Comprobante declares no transfers, so an invoice with only
    /// concept-level transfers is never checked here.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is not null
           && ctx.Factura.Impuestos.Trasladados.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;

        // Σ Base agregada por (Clave, TipoFactor, TasaOCuota) desde Conceptos.
        var sumaConceptos = factura.Conceptos
            .SelectMany(c => c.ImpuestosTrasladados)
            .GroupBy(t => (t.Clave, t.TipoFactor, t.TasaOCuota))
            .ToDictionary(g => g.Key, g => Math.Round(g.Sum(t => t.Base), 2, MidpointRounding.AwayFromZero));

        // Only the first offending aggregate is reported. Concept groups with no aggregate
        // counterpart are not flagged by this loop.
        foreach (var agregado in factura.Impuestos.Trasladados)
        {
            var key = (agregado.Clave, agregado.TipoFactor, agregado.TasaOCuota);

            // A missing key means no Concepto carries that exact Clave, TipoFactor and TasaOCuota
            // combination.
            if (!sumaConceptos.TryGetValue(key, out var baseConceptos))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Trasladado del Comprobante (Clave={agregado.Clave}, TipoFactor={agregado.TipoFactor}, TasaOCuota={agregado.TasaOCuota}) no tiene contraparte en Conceptos.",
                    "/cfdi:Comprobante/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado/@Base",
                    new Dictionary<string, object?>
                    {
                        ["claveHuerfana"] = $"{agregado.Clave}/{agregado.TipoFactor}/{agregado.TasaOCuota}",
                    });
            }

            var baseAgregado = agregado.Base;
            // The comparison is against the rounded sum, not the raw one. For example, concept
            // bases 100.004 and 0.002 sum to 100.006, which rounds to 100.01, so an aggregate Base
            // of 100.01 is compared with 100.01.
            if (!ToleranciaDecimal.AproximadamenteIgual(baseAgregado, baseConceptos))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Trasladado ({agregado.Clave}/{agregado.TipoFactor}/{agregado.TasaOCuota}): " +
                    $"Base Comprobante={baseAgregado}, Σ Base Conceptos={baseConceptos}.",
                    "/cfdi:Comprobante/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado/@Base",
                    new Dictionary<string, object?>
                    {
                        ["clave"] = $"{agregado.Clave}/{agregado.TipoFactor}/{agregado.TasaOCuota}",
                        ["baseComprobante"] = baseAgregado,
                        ["baseAgregadaConceptos"] = baseConceptos,
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
