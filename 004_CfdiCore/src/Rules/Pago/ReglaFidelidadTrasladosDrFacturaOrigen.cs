/*
 * Checks that the transferred taxes on each related document of a payment equal the origin CFDI's
 * transfers scaled by the share of the origin total paid. Validar passes each document with
 * ObjetoImpDR "02" to ValidarDr, which adds messages to a shared list, and all of them come back
 * in one failure. Unlike the retention rule, a missing origin snapshot is itself a failure for
 * every "02" document.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaFidelidadTrasladosDrFacturaOrigen : IReglaSat
{
    public string Codigo => "CFDI40-P-FID-001";
    public string Descripcion =>
        "TrasladosDR de cada DR deben ser proporcionales (ImpPagado/TotalOrigen) al desglose " +
        "<cfdi:Traslados> del CFDI origen (snapshot embebido en el DTO).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            for (int d = 0; d < p.DocumentosRelacionados.Count; d++)
            {
                var dr = p.DocumentosRelacionados[d];
                if (dr.ObjetoImpDR != "02") continue;
                ValidarDr(dr, i + 1, d + 1, fallas);
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            mensaje: string.Join(" | ", fallas),
            xpath: null,
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }

    private static void ValidarDr(DocumentoRelacionadoDto dr, int idxP, int idxD, List<string> fallas)
    {
        // A null TrasladosOrigen, or a TotalOrigen that is null, zero or negative, fails here; an
        // empty but non-null TrasladosOrigen goes on to the count check.
        if (dr.TrasladosOrigen is null || dr.TotalOrigen is null or <= 0m)
        {
            fallas.Add($"Pago #{idxP}, DR #{idxD} (UUID={dr.IdDocumento}): " +
                       "FID-001 sin snapshot del CFDI origen — factura_XML ausente o Total ≤ 0.");
            return;
        }

        // Equal counts are required before any item is checked; a mismatch skips the amount
        // comparisons entirely.
        if (dr.TrasladosDR.Count != dr.TrasladosOrigen.Count)
        {
            fallas.Add($"Pago #{idxP}, DR #{idxD} (UUID={dr.IdDocumento}): " +
                       $"FID-001 cardinalidad TrasladosDR ({dr.TrasladosDR.Count}) ≠ " +
                       $"TrasladosOrigen ({dr.TrasladosOrigen.Count}).");
            return;
        }

        // This is the fraction paid; for example, ImpPagado 580 over TotalOrigen 1160 gives 0.5.
        var razon = dr.ImpPagado / dr.TotalOrigen.Value;

        foreach (var o in dr.TrasladosOrigen)
        {
            // Matched on tax, factor type and rate together; the first matching DR entry is used.
            var tDr = dr.TrasladosDR.FirstOrDefault(t =>
                t.Clave == o.Impuesto
                && t.TipoFactor == o.TipoFactor
                && t.TasaOCuota == o.TasaOCuota);
            if (tDr is null)
            {
                fallas.Add($"Pago #{idxP}, DR #{idxD} (UUID={dr.IdDocumento}): " +
                           $"FID-001 falta TrasladoDR para origen ({o.Impuesto}/{o.TipoFactor}/{o.TasaOCuota}).");
                continue;
            }

            // With a ratio of 0.5, an origin Base of 1000.00 and Importe of 160.00 expect 500.00
            // and 80.00. Both are rounded to two decimals away from zero, and each mismatch is
            // reported on its own.
            var baseEsperada    = Math.Round(o.Base    * razon, 2, MidpointRounding.AwayFromZero);
            var importeEsperado = Math.Round(o.Importe * razon, 2, MidpointRounding.AwayFromZero);

            if (!ToleranciaDecimal.AproximadamenteIgual(tDr.Base, baseEsperada))
            {
                fallas.Add($"Pago #{idxP}, DR #{idxD} ({o.Impuesto}/{o.TasaOCuota}): " +
                           $"FID-001 BaseDR ({tDr.Base:F2}) ≠ esperada ({baseEsperada:F2}).");
            }
            if (!ToleranciaDecimal.AproximadamenteIgual(tDr.Importe, importeEsperado))
            {
                fallas.Add($"Pago #{idxP}, DR #{idxD} ({o.Impuesto}/{o.TasaOCuota}): " +
                           $"FID-001 ImporteDR ({tDr.Importe:F2}) ≠ esperado ({importeEsperado:F2}).");
            }
        }
    }
}
