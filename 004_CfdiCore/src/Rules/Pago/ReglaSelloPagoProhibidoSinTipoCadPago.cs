/*
 * Rejects a payment seal on payments that have no chain type. AplicaA requires a Pago document
 * with a payment model and at least one payment. Validar treats a null, empty or whitespace-only
 * TipoCadenaPago as absent. It flags each payment whose SelloPago is non-blank in that case and
 * reports all offenders as one failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-012: SelloPago NO debe existir cuando TipoCadenaPago está ausente.
/// </summary>
public sealed class ReglaSelloPagoProhibidoSinTipoCadPago : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-012";

    public string Descripcion => "SelloPago no debe existir cuando TipoCadenaPago está ausente.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = [];

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];

            // A payment with a chain type, or with neither field set, passes here. A chain type
            // without a seal is caught by ReglaSelloPagoRequeridoConTipoCadPago.
            if (string.IsNullOrWhiteSpace(p.TipoCadenaPago) && !string.IsNullOrWhiteSpace(p.SelloPago))
            {
                fallas.Add($"Pago #{i + 1}: SelloPago no debe existir cuando TipoCadenaPago está ausente");
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
