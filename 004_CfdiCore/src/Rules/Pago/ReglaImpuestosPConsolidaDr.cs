/*
 * Checks that each payment's declared ImpuestosP totals match the taxes of its related documents.
 * For each payment with ImpuestosP, transfers from all its documents are totalled per (Clave,
 * TipoFactor, TasaOCuota) and withholdings per Clave. Each Base and Importe is divided by its
 * document's EquivalenciaDR, and each sum is rounded to two decimals away from zero. Every
 * TrasladoP and RetencionP is then looked up in those totals and compared through
 * ToleranciaDecimal.AproximadamenteIgual. A missing group, or a differing Base or Importe, adds a
 * message, and all messages form one Fatal failure whose datos also hold the list.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-IMP-009: los totales en <see cref="ImpuestosPagoDto"/> deben cuadrar contra
/// la suma de los impuestos de los Documentos Relacionados.
/// </summary>
public sealed class ReglaImpuestosPConsolidaDr : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-009";
    public string Descripcion => "ImpuestosP (TrasladosP y RetencionesP) debe consolidar la suma de los impuestos de todos los DocumentosRelacionados del pago (tolerancia ±0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// A payment without ImpuestosP is skipped here and in Validar, even if its documents carry
    /// taxes.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.ImpuestosP is not null);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            if (p.ImpuestosP is null) continue;

            ValidarTrasladosConsolidados(p, i + 1, fallas);
            ValidarRetencionesConsolidadas(p, i + 1, fallas);
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }

    /// <summary>
    /// Rounding happens once per group, after summing: two Importe values of 0.125 give 0.25, where
    /// rounding each first would give 0.26. A document without EquivalenciaDR counts as 1, so Base
    /// 100 (no equivalence) plus Base 50 at EquivalenciaDR 2 totals 125.00.
    /// </summary>
    private static void ValidarTrasladosConsolidados(PagoIndividualDto p, int indicePago,
        List<string> fallas)
    {
        // Agrupa los traslados de todos los documentos por (Clave, TipoFactor, TasaOCuota).
        var trasladosDR = p.DocumentosRelacionados
            .SelectMany(dr => dr.TrasladosDR.Select(t => (T: t, Equivalencia: dr.EquivalenciaDR.GetValueOrDefault(1m))))
            .GroupBy(x => (x.T.Clave, x.T.TipoFactor, x.T.TasaOCuota))
            .ToDictionary(
                g => g.Key,
                g => (
                    Base: Math.Round(g.Sum(x => x.T.Base / x.Equivalencia), 2, MidpointRounding.AwayFromZero),
                    Importe: Math.Round(g.Sum(x => x.T.Importe / x.Equivalencia), 2, MidpointRounding.AwayFromZero)
                ));

        foreach (ImpuestoDto tp in p.ImpuestosP!.TrasladosP)
        {
            var clave = (tp.Clave, tp.TipoFactor, tp.TasaOCuota);
            // The key compares TipoFactor by ordinal string equality and TasaOCuota by decimal
            // value, so 0.16 and 0.160000 fall in the same group.
            if (!trasladosDR.TryGetValue(clave, out var totalDR))
            {
                fallas.Add($"Pago #{indicePago}, TrasladoP (Clave={tp.Clave}, Factor={tp.TipoFactor}, Tasa={tp.TasaOCuota}): " +
                           $"IMP-009 no hay TrasladosDR con la misma combinación en los DocumentosRelacionados.");
                continue;
            }
            // Base and Importe are checked separately, so one group can add two messages.
            if (!ToleranciaDecimal.AproximadamenteIgual(tp.Base, totalDR.Base))
            {
                fallas.Add($"Pago #{indicePago}, TrasladoP (Clave={tp.Clave}, Factor={tp.TipoFactor}): " +
                           $"IMP-009 BaseP ({tp.Base:F2}) ≠ suma BaseDR ({totalDR.Base:F2}).");
            }
            if (!ToleranciaDecimal.AproximadamenteIgual(tp.Importe, totalDR.Importe))
            {
                fallas.Add($"Pago #{indicePago}, TrasladoP (Clave={tp.Clave}, Factor={tp.TipoFactor}): " +
                           $"IMP-009 ImporteP ({tp.Importe:F2}) ≠ suma ImporteDR ({totalDR.Importe:F2}).");
            }
        }
    }

    private static void ValidarRetencionesConsolidadas(PagoIndividualDto p, int indicePago,
        List<string> fallas)
    {
        // Withholdings group by Clave alone, so different TipoFactor or TasaOCuota values under
        // one Clave fold into one total.
        var retencionesDR = p.DocumentosRelacionados
            .SelectMany(dr => dr.RetencionesDR.Select(r => (R: r, Equivalencia: dr.EquivalenciaDR.GetValueOrDefault(1m))))
            .GroupBy(x => x.R.Clave)
            .ToDictionary(
                g => g.Key,
                g => (
                    Base: Math.Round(g.Sum(x => x.R.Base / x.Equivalencia), 2, MidpointRounding.AwayFromZero),
                    Importe: Math.Round(g.Sum(x => x.R.Importe / x.Equivalencia), 2, MidpointRounding.AwayFromZero)
                ));

        // Only the declared side is walked: a document group with no matching RetencionP or
        // TrasladoP adds no message.
        foreach (ImpuestoDto rp in p.ImpuestosP!.RetencionesP)
        {
            if (!retencionesDR.TryGetValue(rp.Clave, out var totalDR))
            {
                fallas.Add($"Pago #{indicePago}, RetenciónP (Clave={rp.Clave}): " +
                           $"IMP-009 no hay RetencionesDR con la misma Clave en los DocumentosRelacionados.");
                continue;
            }
            if (!ToleranciaDecimal.AproximadamenteIgual(rp.Base, totalDR.Base))
            {
                fallas.Add($"Pago #{indicePago}, RetenciónP (Clave={rp.Clave}): " +
                           $"IMP-009 BaseP ({rp.Base:F2}) ≠ suma BaseDR ({totalDR.Base:F2}).");
            }
            if (!ToleranciaDecimal.AproximadamenteIgual(rp.Importe, totalDR.Importe))
            {
                fallas.Add($"Pago #{indicePago}, RetenciónP (Clave={rp.Clave}): " +
                           $"IMP-009 ImporteP ({rp.Importe:F2}) ≠ suma ImporteDR ({totalDR.Importe:F2}).");
            }
        }
    }
}
