/*
 * Mirrors the prohibited-seal rule: a payment that names a chain type must also carry a seal.
 * AplicaA requires a Pago document with a payment model and at least one payment. Validar flags
 * each payment with a non-blank TipoCadenaPago and a null, empty or whitespace-only SelloPago. The
 * messages quote the chain type found.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-011: SelloPago es REQUERIDO cuando TipoCadenaPago existe.
/// </summary>
public sealed class ReglaSelloPagoRequeridoConTipoCadPago : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-011";

    public string Descripcion => "SelloPago requerido cuando TipoCadenaPago existe.";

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

            // Only the presence of the two fields is checked; the content of the seal and of the
            // chain type is never inspected.
            if (!string.IsNullOrWhiteSpace(p.TipoCadenaPago) && string.IsNullOrWhiteSpace(p.SelloPago))
            {
                fallas.Add($"Pago #{i + 1}: SelloPago requerido cuando TipoCadenaPago='{p.TipoCadenaPago}' existe");
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Messages are joined with " | " for display, and the list is also kept in datos under
        // "fallas" so each offender can be read separately.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
