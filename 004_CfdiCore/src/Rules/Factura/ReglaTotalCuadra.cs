/*
 * Verifies that the declared Total matches SubTotal minus Descuento plus transferred taxes minus
 * withheld taxes, within the ToleranciaDecimal margin. On a mismatch, the message formats each
 * operand to two decimals and reports the absolute gap. The data dictionary keeps the unrounded
 * declared, calculated and difference values.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Regla que valida que el total del Comprobante sea consistente con
/// la fórmula del Anexo 20 (Total = SubTotal − Descuento + TotalImpuestosTrasladados
/// − TotalImpuestosRetenidos) con tolerancia.
/// </summary>
public sealed class ReglaTotalCuadra : IReglaSat
{
    public string Codigo => "CFDI40-F-SUM-001";
    public string Descripcion =>
        "Total = SubTotal − Descuento + TotalImpuestosTrasladados − TotalImpuestosRetenidos.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var sumaCalculada = f.SubTotal
                          - f.Descuento
                          + f.Impuestos.TotalImpuestosTrasladados
                          - f.Impuestos.TotalImpuestosRetenidos;

        // The difference is computed before the tolerance check so the failure path can report it,
        // and it is never negative. Example: a Total of 116.00 against a calculated 115.50 gives
        // 0.50.
        var diferencia = Math.Abs(f.Total - sumaCalculada);

        if (ToleranciaDecimal.AproximadamenteIgual(f.Total, sumaCalculada))
            return ResultadoRegla.Ok(Codigo);

        // F2 formatting rounds only the message text; the data entries keep full precision.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje:
                $"Total declarado ({f.Total:F2}) no coincide con el cálculo " +
                $"SubTotal({f.SubTotal:F2}) − Descuento({f.Descuento:F2}) + " +
                $"TrasladIVA({f.Impuestos.TotalImpuestosTrasladados:F2}) − " +
                $"Retenidos({f.Impuestos.TotalImpuestosRetenidos:F2}) = " +
                $"{sumaCalculada:F2}. Diferencia {diferencia:F2}.",
            datos: new Dictionary<string, object?>
            {
                ["totalDeclarado"] = f.Total,
                ["totalCalculado"] = sumaCalculada,
                ["diferencia"]     = diferencia
            });
    }
}
