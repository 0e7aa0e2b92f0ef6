/*
 * Checks that the retentions declared on each related document of a payment equal the origin
 * CFDI's retentions scaled by the share of the origin total that this payment covers. Validar
 * walks every payment and document and sends only those with ObjetoImpDR "02" to ValidarDr.
 * ValidarDr appends messages to a shared list, and a single failure result carries all of them.
 * Origins that retain nothing pass.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaFidelidadRetencionesDrFacturaOrigen : IReglaSat
{
    public string Codigo => "CFDI40-P-FID-002";
    public string Descripcion =>
        "RetencionesDR de cada DR deben reflejar (proporcional ImpPagado/TotalOrigen) " +
        "el desglose <cfdi:Retenciones> del CFDI origen; omitirlas cuando el origen retiene es Fatal.";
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
                // Only documents marked "02" are checked; documents with any other ObjetoImpDR are
                // skipped whatever retentions they declare.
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
        var origen = dr.RetencionesOrigen;
        // Sin retenciones en el origen nada aplica.
        if (origen is null || origen.Count == 0) return;

        // A missing, zero or negative TotalOrigen would leave the ratio undefined or negative, so
        // it is reported and the document gets no further checks.
        if (dr.TotalOrigen is null or <= 0m)
        {
            fallas.Add($"Pago #{idxP}, DR #{idxD} (UUID={dr.IdDocumento}): " +
                       "FID-002 origen con retenciones pero sin Total para proporcionar.");
            return;
        }

        // The counts must match before items are paired; when they differ, no amounts are
        // compared.
        if (dr.RetencionesDR.Count != origen.Count)
        {
            fallas.Add($"Pago #{idxP}, DR #{idxD} (UUID={dr.IdDocumento}): " +
                       $"FID-002 cardinalidad RetencionesDR ({dr.RetencionesDR.Count}) ≠ " +
                       $"RetencionesOrigen ({origen.Count}) — el origen retiene y el Pago no lo refleja.");
            return;
        }

        // This is the fraction of the origin paid here; for example, ImpPagado 500 over
        // TotalOrigen 1000 gives 0.5.
        var razon = dr.ImpPagado / dr.TotalOrigen.Value;

        foreach (var o in origen)
        {
            // An origin retention is matched on tax, factor type and rate together, and only the
            // first matching DR entry is used.
            var rDr = dr.RetencionesDR.FirstOrDefault(r =>
                r.Clave == o.Impuesto
                && r.TipoFactor == o.TipoFactor
                && r.TasaOCuota == o.TasaOCuota);
            if (rDr is null)
            {
                fallas.Add($"Pago #{idxP}, DR #{idxD} (UUID={dr.IdDocumento}): " +
                           $"FID-002 falta RetencionDR para origen ({o.Impuesto}/{o.TipoFactor}/{o.TasaOCuota}).");
                continue;
            }

            // With a ratio of 0.5, an origin Importe of 106.67 gives 53.335, which rounds away
            // from zero to 53.34; the DR value is compared to it through ToleranciaDecimal, not by
            // exact equality.
            var importeEsperado = Math.Round(o.Importe * razon, 2, MidpointRounding.AwayFromZero);
            if (!ToleranciaDecimal.AproximadamenteIgual(rDr.Importe, importeEsperado))
            {
                fallas.Add($"Pago #{idxP}, DR #{idxD} ({o.Impuesto}/{o.TasaOCuota}): " +
                           $"FID-002 ImporteDR ({rDr.Importe:F2}) ≠ esperado ({importeEsperado:F2}).");
            }
            var baseEsperada = Math.Round(o.Base * razon, 2, MidpointRounding.AwayFromZero);
            if (!ToleranciaDecimal.AproximadamenteIgual(rDr.Base, baseEsperada))
            {
                fallas.Add($"Pago #{idxP}, DR #{idxD} ({o.Impuesto}/{o.TasaOCuota}): " +
                           $"FID-002 BaseDR ({rDr.Base:F2}) ≠ esperada ({baseEsperada:F2}).");
            }
        }
    }
}
