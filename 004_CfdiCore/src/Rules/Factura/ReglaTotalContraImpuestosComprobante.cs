/*
 * Recomputes the invoice total from SubTotal, Descuento and the two comprobante-level tax totals,
 * then compares it with the declared Total within the ToleranciaDecimal margin. A mismatch
 * produces one fatal result. Its message spells out the whole formula, and its data dictionary
 * carries every operand plus the expected value.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-009: el Total del Comprobante debe reflejar la suma
/// SubTotal − Descuento + TotalImpuestosTrasladados − TotalImpuestosRetenidos.
/// </summary>
public sealed class ReglaTotalContraImpuestosComprobante : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-009";
    public string Descripcion =>
        "Total = SubTotal − Descuento + TotalImpuestosTrasladados − TotalImpuestosRetenidos.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var totalTrasl = f.Impuestos.TotalImpuestosTrasladados;
        var totalRet   = f.Impuestos.TotalImpuestosRetenidos;
        // Example: SubTotal 100, Descuento 10, traslados 14.40 and retenciones 4 give esperado
        // 100.40, so a declared Total of 100.40 passes.
        var esperado = f.SubTotal - f.Descuento + totalTrasl - totalRet;

        // The stored tax totals are used as declared; they are not resummed from the individual
        // tax lines.
        if (ToleranciaDecimal.AproximadamenteIgual(f.Total, esperado))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje:
                $"Total ({f.Total}) ≠ SubTotal ({f.SubTotal}) − Descuento ({f.Descuento}) + " +
                $"TotalImpuestosTrasladados ({totalTrasl}) − TotalImpuestosRetenidos ({totalRet}) = {esperado}.",
            datos: new Dictionary<string, object?>
            {
                ["total"] = f.Total,
                ["subTotal"] = f.SubTotal,
                ["descuento"] = f.Descuento,
                ["totalImpuestosTrasladados"] = totalTrasl,
                ["totalImpuestosRetenidos"] = totalRet,
                ["esperado"] = esperado
            });
    }
}
