/*
 * Checks each payment's TrasladosP: a transfer whose TipoFactor is exactly "Exento" must carry
 * neither TasaOCuota nor a non-zero ImporteP. Each offender adds a message naming its 1-based
 * payment, and all messages are joined into one failure at the default severity.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed partial class ReglaImpuestosPExentoSinImporte
{
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            var trasladosP = pago.Pagos[i].ImpuestosP?.TrasladosP;
            // Payments lacking ImpuestosP or TrasladosP are skipped.
            if (trasladosP is null) continue;
            foreach (var t in trasladosP)
            {
                if (!string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal)) continue;
                // ImporteP is a plain decimal, so only a non-zero amount counts as present.
                if (t.TasaOCuota is not null || t.Importe != 0m)
                {
                    fallas.Add($"Pago #{i + 1}, TrasladoP (Impuesto={t.Clave}) Exento trae TasaOCuota={t.TasaOCuota} ImporteP={t.Importe}.");
                }
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join(" | ", fallas));
    }
}
