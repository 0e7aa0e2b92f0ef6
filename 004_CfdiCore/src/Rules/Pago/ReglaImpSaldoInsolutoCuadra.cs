/*
 * Checks, for each related document of each payment, that the declared remaining balance equals
 * previous balance minus amount paid, within ToleranciaDecimal. It stops at the first mismatch and
 * reports one-based payment and document indices along with the declared, computed and difference
 * values.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-009: <c>ImpSaldoInsoluto = ImpSaldoAnt - ImpPagado</c>.
/// </summary>
public sealed class ReglaImpSaldoInsolutoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-009";
    public string Descripcion => "ImpSaldoInsoluto debe igualar ImpSaldoAnt − ImpPagado (tolerancia ±0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only when some payment has related documents, which is also what lets Validar
    /// dereference Pago without a null check.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];
                // Example: ImpSaldoAnt 1000.00 and ImpPagado 400.00 give 600.00; a declared 600.50
                // fails with a difference of 0.50.
                var esperado = dr.ImpSaldoAnt - dr.ImpPagado;
                if (!ToleranciaDecimal.AproximadamenteIgual(dr.ImpSaldoInsoluto, esperado))
                {
                    decimal diff = decimal.Abs(dr.ImpSaldoInsoluto - esperado);
                    // Returns on the first mismatch, so later documents are not reported.
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: ImpSaldoInsoluto declarado ({dr.ImpSaldoInsoluto:F2}) " +
                        $"difiere de SaldoAnt-Pagado ({esperado:F2}) en {diff:F2}.",
                        xpath: null,
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["declarado"] = dr.ImpSaldoInsoluto,
                            ["calculado"] = esperado,
                            ["diferencia"] = diff
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
