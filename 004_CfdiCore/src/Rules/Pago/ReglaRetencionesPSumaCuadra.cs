/*
 * Checks that each payment-level withholding has a positive base and a non-negative amount.
 * AplicaA lets the rule run only on Pago documents with a payment model and at least one payment
 * with withholdings. Unlike the other payment rules, Validar stops at the first offending line. It
 * returns a single Fatal failure with that line's 1-based payment and withholding positions, so
 * later problems surface only after this one is corrected.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-IMP-002 — RetencionesP: BaseP > 0 e ImporteP ≥ 0
/// Path: /Complemento/Pagos/Pago/ImpuestosP/RetencionesP/RetencionP
/// </summary>
public sealed class ReglaRetencionesPSumaCuadra : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-002";

    public string Descripcion => "RetencionesP: BaseP > 0 e ImporteP ≥ 0.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.ImpuestosP?.RetencionesP?.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            if (p.ImpuestosP is not null)
            {
                for (int j = 0; j < p.ImpuestosP.RetencionesP.Count; j++)
                {
                    ImpuestoDto r = p.ImpuestosP.RetencionesP[j];

                    // Base is tested before Importe, so a line with base 0 and amount -5 reports
                    // only the base. A zero base fails just as a negative one does.
                    if (r.Base <= 0)
                    {
                        return ResultadoRegla.Falla(
                            Codigo,
                            SeveridadPorDefecto,
                            mensaje: $"Pago #{i + 1}, Retención #{j + 1}: BaseP debe ser > 0 (recibido {r.Base:F2}).",
                            datos: new Dictionary<string, object?>
                            {
                                ["indicePago"] = i + 1,
                                ["indiceRetencion"] = j + 1,
                                ["base"] = r.Base
                            });
                    }

                    if (r.Importe < 0)
                    {
                        return ResultadoRegla.Falla(
                            Codigo,
                            SeveridadPorDefecto,
                            mensaje: $"Pago #{i + 1}, Retención #{j + 1}: ImporteP debe ser ≥ 0 (recibido {r.Importe:F2}).",
                            datos: new Dictionary<string, object?>
                            {
                                ["indicePago"] = i + 1,
                                ["indiceRetencion"] = j + 1,
                                ["importe"] = r.Importe
                            });
                    }
                }
            }
        }

        // Reached only when every withholding of every payment passed both checks. Payments with a
        // null ImpuestosP are skipped.
        return ResultadoRegla.Ok(Codigo);
    }
}
