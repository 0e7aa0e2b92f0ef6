/*
 * Checks payment complements so that every related document whose ObjetoImpDR is exactly "02"
 * carries at least one TrasladoDR or RetencionDR. AplicaA runs the rule only for Pago documents
 * that have a payment model and at least one such related document, which is why Validar can
 * dereference ctx.Pago without a null check. Validar walks every payment and every related
 * document and collects one message per offender. All messages are returned together as a single
 * Fatal failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaObjetoImpDrConImpuestos : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-013";

    public string Descripcion => "Si ObjetoImpDR='02', el DR debe llevar TrasladosDR y/o RetencionesDR.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                string.Equals(dr.ObjetoImpDR, "02", StringComparison.Ordinal)));
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = [];

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (int j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];
                // The comparison is ordinal and exact, so values such as "2" or " 02" are not
                // treated as "02" and are never checked here.
                if (string.Equals(dr.ObjetoImpDR, "02", StringComparison.Ordinal)
                    && dr.TrasladosDR.Count == 0
                    && dr.RetencionesDR.Count == 0)
                {
                    fallas.Add($"Pago #{i + 1}, DR #{j + 1}: ObjetoImpDR='02' requiere ImpuestosDR con traslados y/o retenciones.");
                }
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
