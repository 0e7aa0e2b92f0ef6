/*
 * Checks every TrasladoDR of every related document of every payment: one whose TipoFactor is
 * exactly "Exento" must carry neither TasaOCuotaDR nor a non-zero ImporteDR. Each offender adds a
 * message with 1-based payment and document positions, and all messages are joined with " | " into
 * one failure at the default severity.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed partial class ReglaTrasladoDrExentoSinImporte
{
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            var docs = pago.Pagos[i].DocumentosRelacionados;
            for (var j = 0; j < docs.Count; j++)
            {
                // Withholdings (RetencionesDR) are not inspected here.
                foreach (var t in docs[j].TrasladosDR)
                {
                    if (!string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal)) continue;
                    // ImporteDR is a plain decimal, so only a non-zero amount counts as present.
                    if (t.TasaOCuota is not null || t.Importe != 0m)
                    {
                        fallas.Add($"Pago #{i + 1}, DocumentoRelacionado #{j + 1}, TrasladoDR (Impuesto={t.Clave}) Exento trae TasaOCuotaDR={t.TasaOCuota} ImporteDR={t.Importe}.");
                    }
                }
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join(" | ", fallas));
    }
}
