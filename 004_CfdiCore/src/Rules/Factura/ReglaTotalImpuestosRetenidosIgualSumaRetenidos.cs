/*
 * Compares the comprobante's declared TotalImpuestosRetenidos with the sum of its withheld tax
 * line amounts, accepting differences within the ToleranciaDecimal margin.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-RET-006 — analogía de F-IMP-011 pero para retenidos:
/// Comprobante.Impuestos.TotalImpuestosRetenidos debe igualar la suma de
/// Comprobante.Impuestos.Retenidos.Importe.
/// </summary>
public sealed class ReglaTotalImpuestosRetenidosIgualSumaRetenidos : IReglaSat
{
    public string Codigo => "CFDI40-F-RET-006";
    public string Descripcion =>
        "TotalImpuestosRetenidos = Σ Comprobante.Retenidos[].Importe.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule applies only when at least one comprobante-level withholding exists. An invoice
    /// with none is never judged here, even if its declared withholding total is nonzero.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        ctx.Factura.Impuestos.Retenidos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var imp = ctx.Factura!.Impuestos;
        // Example: withholdings of 10.00 and 6.67 sum to 16.67, which must match the declared
        // total within tolerance.
        var sumaRet = imp.Retenidos.Sum(r => r.Importe);

        if (ToleranciaDecimal.AproximadamenteIgual(imp.TotalImpuestosRetenidos, sumaRet))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"TotalImpuestosRetenidos ({imp.TotalImpuestosRetenidos}) ≠ " +
            $"Σ Retenidos.Importe ({sumaRet}).",
            datos: new Dictionary<string, object?>
            {
                ["totalImpuestosRetenidos"] = imp.TotalImpuestosRetenidos,
                ["sumaRetenidos"] = sumaRet
            });
    }
}
