/*
 * Flags every TrasladoDR and RetenciónDR whose Base is zero or negative, across all payments and
 * their related documents, and reports each one rather than stopping at the first. AplicaA admits
 * only Pago comprobantes with a non-null complement in which some related document carries at
 * least one tax line. Validar assumes that check passed, since it dereferences ctx.Pago with the
 * null-forgiving operator. Failures become messages with 1-based positions, are joined with " | "
 * into one fatal result, and the raw list is attached under "fallas".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-014 — BaseDR de cada TrasladoDR/RetenciónDR debe ser &gt; 0.
/// </summary>
public sealed class ReglaBaseDrPositiva : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-014";
    public string Descripcion => "BaseDR de cada TrasladoDR/RetenciónDR debe ser > 0.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Pago || ctx.Pago is null) return false;
        // Any over an empty payment list is false, so a complement with no tax lines at all is
        // skipped.
        return ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados
            .Any(dr => dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0));
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            for (int idr = 0; idr < p.DocumentosRelacionados.Count; idr++)
            {
                var dr = p.DocumentosRelacionados[idr];
                for (int it = 0; it < dr.TrasladosDR.Count; it++)
                {
                    var t = dr.TrasladosDR[it];
                    // The test is strict, so Base 0m fails too: a zero Base on the second traslado
                    // of the first DR of the first payment reads "Pago #1, DR #1, TrasladoDR #2".
                    if (t.Base <= 0m)
                    {
                        fallas.Add(
                            $"Pago #{ip + 1}, DR #{idr + 1}, TrasladoDR #{it + 1}: " +
                            $"BaseDR debe ser > 0 (recibido {t.Base}).");
                    }
                }
                for (int ir = 0; ir < dr.RetencionesDR.Count; ir++)
                {
                    var r = dr.RetencionesDR[ir];
                    if (r.Base <= 0m)
                    {
                        fallas.Add(
                            $"Pago #{ip + 1}, DR #{idr + 1}, RetenciónDR #{ir + 1}: " +
                            $"BaseDR debe ser > 0 (recibido {r.Base}).");
                    }
                }
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            null,
            new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
