/*
 * Cross-checks each comprobante-level transfer against the concept-level transfers that share its
 * (Clave, TipoFactor, TasaOCuota). Validar first builds a dictionary of concept sums per key, then
 * walks the comprobante list in order. It returns a fatal result at the first key with no concept
 * counterpart, or at the first amount outside the ToleranciaDecimal margin. Ok is returned only
 * when every comprobante entry passes.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-010: por cada Traslado agregado en Comprobante.Impuestos.Trasladados
/// debe existir al menos un Concepto con esa misma (Clave, TipoFactor, TasaOCuota) y
/// la suma de los importes debe coincidir con el agregado.
/// </summary>
public sealed class ReglaTrasladosComprobanteIgualAgregadoConceptos : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-010";
    public string Descripcion =>
        "Comprobante.Impuestos.Trasladados[i].Importe = Σ Conceptos por (Clave, Factor, Tasa).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        ctx.Factura.Impuestos.Trasladados.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Each concept group's sum is rounded to two decimals, with midpoints rounded away from
        // zero, before comparison. Example: concept transfers of 10.005 and 5.000 sum to 15.005
        // and become 15.01. GroupBy yields unique keys, so ToDictionary never meets a duplicate
        // key.
        var f = ctx.Factura!;
        // Agrupar lo que aparece en conceptos por (Clave, TipoFactor, TasaOCuota).
        var agregadoConceptos = f.Conceptos
            .SelectMany(c => c.ImpuestosTrasladados)
            .GroupBy(t => (t.Clave, t.TipoFactor, t.TasaOCuota))
            .ToDictionary(
                g => g.Key,
                g => Math.Round(g.Sum(t => t.Importe), 2, MidpointRounding.AwayFromZero));

        // Concept keys with no comprobante entry are not flagged. A key that is repeated in the
        // comprobante list is compared against the same concept sum each time.
        foreach (var trasladoComp in f.Impuestos.Trasladados)
        {
            var key = (trasladoComp.Clave, trasladoComp.TipoFactor, trasladoComp.TasaOCuota);
            if (!agregadoConceptos.TryGetValue(key, out var importeConceptos))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Trasladado del Comprobante (Clave={trasladoComp.Clave}, " +
                    $"TipoFactor={trasladoComp.TipoFactor}, TasaOCuota={trasladoComp.TasaOCuota}) " +
                    "no tiene contraparte en Conceptos.",
                    datos: new Dictionary<string, object?>
                    {
                        ["claveHuerfana"] = $"{trasladoComp.Clave}/{trasladoComp.TipoFactor}/{trasladoComp.TasaOCuota}"
                    });
            }

            var importeComp = trasladoComp.Importe;
            // The declared comprobante amount is compared unrounded against the rounded concept
            // sum.
            if (!ToleranciaDecimal.AproximadamenteIgual(importeComp, importeConceptos))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Trasladado ({trasladoComp.Clave}/{trasladoComp.TipoFactor}/{trasladoComp.TasaOCuota}): " +
                    $"Comprobante={importeComp}, Σ Conceptos={importeConceptos}.",
                    datos: new Dictionary<string, object?>
                    {
                        ["clave"] = $"{trasladoComp.Clave}/{trasladoComp.TipoFactor}/{trasladoComp.TasaOCuota}",
                        ["importeComprobante"] = importeComp,
                        ["importeAgregadoConceptos"] = importeConceptos
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
