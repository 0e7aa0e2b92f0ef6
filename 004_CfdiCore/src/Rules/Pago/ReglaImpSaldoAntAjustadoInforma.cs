/*
 * Emits a warning, not a fatal error, when a related document's ImpSaldoAnt exceeds the
 * ERP-reported balance in ImpSaldoAntErp by more than the standard tolerance. Documents without an
 * ERP balance are ignored. The scan stops at the first adjusted document, so only one is reported
 * per receipt. The data dictionary holds its positions, the ERP balance, ImpPagado and the
 * difference.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-025 (v4.0.17): si <c>ImpSaldoAnt</c> supera en más de 0.01 al
/// saldo reportado por el ERP (<c>ImpSaldoAntErp</c>), es decir, fue ajustado
/// por sobrepago, emite una advertencia informativa.
/// </summary>
public sealed class ReglaImpSaldoAntAjustadoInforma : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-025";

    public string Descripcion => "ImpSaldoAnt fue ajustado por sobrepago (informativo).";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Advertencia;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var pagoInd = pago.Pagos[i];
            for (int j = 0; j < pagoInd.DocumentosRelacionados.Count; j++)
            {
                var dr = pagoInd.DocumentosRelacionados[j];
                // Without an ERP balance there is nothing to compare against, so the document
                // cannot be flagged.
                if (dr.ImpSaldoAntErp is null) continue;

                var saldoErp = dr.ImpSaldoAntErp.GetValueOrDefault();
                // The difference is signed: an ImpSaldoAnt below the ERP balance gives a negative
                // delta and never warns. For example, ImpSaldoAnt 120 against an ERP balance of
                // 100 gives a delta of 20, shown as +20.00.
                var delta = dr.ImpSaldoAnt - saldoErp;

                if (delta > ToleranciaDecimal.ToleranciaEstandar)
                {
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: saldo ERP {saldoErp:F2} menor que el pago " +
                        $"recibido {dr.ImpPagado:F2}; ImpSaldoAnt ajustado a {dr.ImpSaldoAnt:F2} " +
                        $"(+{delta:F2}), saldo insoluto 0.",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["saldoErp"] = saldoErp,
                            ["impPagado"] = dr.ImpPagado,
                            ["delta"] = delta
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
