using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// SAT: <c>Comprobante.Impuestos.Retenidos[i].Importe = Sum(Concepto.Impuestos.Retenidos
/// .Where(Clave = Comprobante.Retenidos[i].Clave).Importe)</c>. El header debe agregar exactamente
/// lo que reportaron los conceptos por impuesto, sino el SAT rechaza con
/// <c>CFDI40282</c> "la sumatoria de los importes de los impuestos retenidos no coincide".
/// </summary>
public sealed class ReglaRetencionesComprobanteIgualAgregadoConceptos : IReglaSat
{
    public string Codigo => "CFDI40-F-RET-005";

    public string Descripcion => "Comprobante.Impuestos.Retenidos[i].Importe = Σ Conceptos por Impuesto.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only for a Factura with a non-null Factura and at least one header retention, so
    /// Validar may dereference Factura with the null-forgiving operator.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura)
        {
            return false;
        }

        if (ctx.Factura is null)
        {
            return false;
        }

        return ctx.Factura.Impuestos.Retenidos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;

        // Agrupar impuestos retenidos por conceptos por la Clave (001/002/003 SAT).
        var agregadoPorImpuesto = f.Conceptos
            .SelectMany(c => c.ImpuestosRetenidos)
            .GroupBy(r => r.Clave)
            .ToDictionary(
                g => g.Key,
                g => Math.Round(g.Sum(r => r.Importe), 2, MidpointRounding.AwayFromZero));

        // Stops at the first header retention that fails, so only one mismatch is reported per
        // run. Concept retentions whose Clave is absent from the header are not checked here.
        foreach (var retDeclarada in f.Impuestos.Retenidos)
        {
            var clave = retDeclarada.Clave;
            if (!agregadoPorImpuesto.TryGetValue(clave, out var sumConceptos))
            {
                // El SAT exige que cada retenido del Comprobante tenga contraparte en algún concepto.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje: $"Retenido del Comprobante (Impuesto={clave}) no tiene contraparte en Conceptos.",
                    datos: new Dictionary<string, object?> { ["claveHuerfana"] = clave });
            }

            // The concept sum was already rounded to two places, away from zero; the header amount
            // is compared as declared. Example: concept amounts 10.005 and 0.001 sum to 10.006,
            // which becomes 10.01.
            var importeHeader = retDeclarada.Importe;
            if (!ToleranciaDecimal.AproximadamenteIgual(importeHeader, sumConceptos))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje:
                        $"Retenido (Impuesto={clave}): Comprobante={importeHeader}, Σ Conceptos={sumConceptos}.",
                    datos: new Dictionary<string, object?>
                    {
                        ["clave"] = clave,
                        ["importeComprobante"] = importeHeader,
                        ["importeAgregadoConceptos"] = sumConceptos,
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
