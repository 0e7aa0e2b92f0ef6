/*
 * Compares the comprobante's declared TotalImpuestosTrasladados with the sum of the Importe values
 * of its transferred tax lines. It passes when both agree within the ToleranciaDecimal margin;
 * otherwise it returns one fatal result carrying both figures.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-011: el <see cref="ImpuestosComprobanteDto.TotalImpuestosTrasladados"/>
/// declarado en el Comprobante debe igualar la suma de los importes de
/// <see cref="ImpuestosComprobanteDto.Trasladados"/>.
/// </summary>
public sealed class ReglaTotalImpuestosTrasladadosIgualSumaTrasladados : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-011";
    public string Descripcion =>
        "TotalImpuestosTrasladados = Σ Comprobante.Impuestos.Trasladados.Importe.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// An empty Trasladados list makes the rule not apply, so a declared total with no lines behind
    /// it is not evaluated by this rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        ctx.Factura.Impuestos.Trasladados.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var imp = ctx.Factura!.Impuestos;
        // Example: lines of 16.00 and 8.00 sum to 24.00, so a declared 24.00 passes.
        var sumaTrasl = imp.Trasladados.Sum(t => t.Importe);

        if (ToleranciaDecimal.AproximadamenteIgual(imp.TotalImpuestosTrasladados, sumaTrasl))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"TotalImpuestosTrasladados ({imp.TotalImpuestosTrasladados}) ≠ " +
            $"Σ Trasladados.Importe ({sumaTrasl}).",
            datos: new Dictionary<string, object?>
            {
                ["totalImpuestosTrasladados"] = imp.TotalImpuestosTrasladados,
                ["sumaTrasladados"] = sumaTrasl
            });
    }
}
