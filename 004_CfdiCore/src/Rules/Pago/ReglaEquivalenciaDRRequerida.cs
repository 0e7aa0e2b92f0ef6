/*
 * Checks the EquivalenciaDR of each related document against whether its MonedaDR equals the
 * payment's MonedaP. When the currencies differ the value must be present and positive; when they
 * match it must be null or exactly 1. Unlike the other payment rules, Validar returns at the first
 * offending document, so a result reports a single failure, with its 1-based indices in the
 * details dictionary. AplicaA requires at least one payment with related documents.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-005 — Coherencia de EquivalenciaDR con MonedaDR vs MonedaP.
/// </summary>
public sealed class ReglaEquivalenciaDRRequerida : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-005";
    public string Descripcion => "EquivalenciaDR coherente con MonedaDR vs MonedaP.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Pago || ctx.Pago is null) return false;
        // Validar relies on this gate for its ctx.Pago! dereference.
        return ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            for (int idr = 0; idr < p.DocumentosRelacionados.Count; idr++)
            {
                var dr = p.DocumentosRelacionados[idr];

                // The comparison is ordinal: "usd" and "USD" count as different currencies. Two
                // null currencies count as equal and take the else branch.
                bool monedasDifieren = !string.Equals(dr.MonedaDR, p.MonedaP, StringComparison.Ordinal);

                if (monedasDifieren)
                {
                    // For example, MonedaDR "USD" with MonedaP "MXN" fails with EquivalenciaDR
                    // null or 0, and passes with 0.05.
                    if (dr.EquivalenciaDR is null || dr.EquivalenciaDR <= 0m)
                    {
                        // The details include both currencies, and the equivalence is stored as a
                        // string, "null" when absent.
                        return ResultadoRegla.Falla(
                            Codigo,
                            SeveridadPorDefecto,
                            $"Pago #{ip + 1}, DR #{idr + 1}: EquivalenciaDR requerida y > 0 cuando " +
                            $"MonedaDR='{dr.MonedaDR}' ≠ MonedaP='{p.MonedaP}' (recibido '{dr.EquivalenciaDR?.ToString() ?? "null"}').",
                            null,
                            new Dictionary<string, object?>
                            {
                                ["indicePago"]    = ip + 1,
                                ["indiceDR"]      = idr + 1,
                                ["monedaDR"]      = dr.MonedaDR ?? "(null)",
                                ["monedaP"]       = p.MonedaP ?? "(null)",
                                ["equivalenciaDR"] = dr.EquivalenciaDR?.ToString() ?? "null",
                            });
                    }
                }
                else
                {
                    // Monedas iguales: EquivalenciaDR puede ser null o 1.
                    if (dr.EquivalenciaDR is not null && dr.EquivalenciaDR != 1m)
                    {
                        // Decimal equality ignores scale, so 1.000m passes and 1.5m fails. The
                        // details here omit monedaDR because it equals monedaP, and they store the
                        // decimal itself.
                        return ResultadoRegla.Falla(
                            Codigo,
                            SeveridadPorDefecto,
                            $"Pago #{ip + 1}, DR #{idr + 1}: EquivalenciaDR debe ser 1 o null cuando " +
                            $"MonedaDR=MonedaP='{p.MonedaP}' (recibido {dr.EquivalenciaDR}).",
                            null,
                            new Dictionary<string, object?>
                            {
                                ["indicePago"]    = ip + 1,
                                ["indiceDR"]      = idr + 1,
                                ["monedaP"]       = p.MonedaP ?? "(null)",
                                ["equivalenciaDR"] = dr.EquivalenciaDR,
                            });
                    }
                }
            }
        }

        // Reached only when every related document of every payment passed both branches.
        return ResultadoRegla.Ok(Codigo);
    }
}
