using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-009: <c>ImpSaldoInsoluto = ImpSaldoAnt - ImpPagado</c>.
/// </summary>
public sealed class ReglaImpSaldoInsolutoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-009";
    public string Descripcion => "ImpSaldoInsoluto debe igualar ImpSaldoAnt − ImpPagado (tolerancia ±0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only on Pago receipts with at least one related document in some payment, which is why
    /// Validar can dereference ctx.Pago.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    /// <summary>
    /// Stops at the first document whose balance does not add up; later documents are not reported.
    /// Example: SaldoAnt 1000.00, Pagado 400.00 expects SaldoInsoluto 600.00; 600.01 passes if the
    /// ±0.01 tolerance includes the bound, 600.05 fails.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];
                // Any rounding of the expected value is left to ToleranciaDecimal; the difference
                // in the message is the absolute gap.
                var esperado = dr.ImpSaldoAnt - dr.ImpPagado;
                if (!ToleranciaDecimal.AproximadamenteIgual(dr.ImpSaldoInsoluto, esperado))
                {
                    decimal diff = decimal.Abs(dr.ImpSaldoInsoluto - esperado);
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: ImpSaldoInsoluto declarado ({dr.ImpSaldoInsoluto:F2}) " +
                        $"difiere de SaldoAnt-Pagado ({esperado:F2}) en {diff:F2}.",
                        xpath: null,
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["declarado"] = dr.ImpSaldoInsoluto,
                            ["calculado"] = esperado,
                            ["diferencia"] = diff
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}

/// <summary>
/// CFDI40-P-DR-015: ImpuestoDR debe existir en catálogo c_Impuesto.
/// Las claves de traslado/retención en DR usan las del catálogo CFDI 4.0.
/// </summary>
public sealed class ReglaImpuestoDrCatalogo : IReglaSat
{
    private readonly ICatalogoImpuesto _catalogo;

    public ReglaImpuestoDrCatalogo(ICatalogoImpuesto catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-015";
    public string Descripcion => "ImpuestoDR (TrasladoDR/RetenciónDR): clave debe existir en c_Impuesto.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
            dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0));

    /// <summary>
    /// Collects every unknown key across traslados and retenciones instead of stopping at the
    /// first, joining them with " | ".
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];

                for (var k = 0; k < dr.TrasladosDR.Count; k++)
                {
                    string clave = dr.TrasladosDR[k].Clave;
                    if (!_catalogo.Existe(clave))
                    {
                        fallas.Add($"Pago #{i + 1}, DR #{j + 1}, TrasladoDR #{k + 1}: " +
                                   $"ImpuestoDR '{clave}' no existe en c_Impuesto.");
                    }
                }

                for (var k = 0; k < dr.RetencionesDR.Count; k++)
                {
                    string clave = dr.RetencionesDR[k].Clave;
                    if (!_catalogo.Existe(clave))
                    {
                        fallas.Add($"Pago #{i + 1}, DR #{j + 1}, RetenciónDR #{k + 1}: " +
                                   $"ImpuestoDR '{clave}' no existe en c_Impuesto.");
                    }
                }
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}

/// <summary>
/// CFDI40-P-DR-019: si TipoFactor es Tasa o Cuota, TasaOCuotaDR e ImporteDR son obligatorios.
/// </summary>
public sealed partial class ReglaImpuestoDrTasaCuotaConImporte : IReglaSat
{
    /// <summary>
    /// Ordinal comparison, so "tasa" or "TASA" do not count as Tasa or Cuota and those taxes are
    /// skipped.
    /// </summary>
    private static readonly HashSet<string> FactoresConImporte =
        new(StringComparer.Ordinal) { "Tasa", "Cuota" };

    public string Codigo => "CFDI40-P-DR-019";
    public string Descripcion => "ImpuestoDR con TipoFactor=Tasa/Cuota requiere TasaOCuotaDR e ImporteDR.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
            dr.TrasladosDR.Concat(dr.RetencionesDR).Any(t => FactoresConImporte.Contains(t.TipoFactor))));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];

                ValidarLista(dr.TrasladosDR, "TrasladoDR", i + 1, j + 1, fallas);
                ValidarLista(dr.RetencionesDR, "RetenciónDR", i + 1, j + 1, fallas);
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}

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

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.ImpuestosP is not null);

    /// <summary>
    /// All payments are scanned and every mismatch is collected, so one result lists every failing
    /// TrasladoP and RetencionP.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            // A payment without ImpuestosP is skipped, so AplicaA being true for one payment does
            // not force checks on the others.
            if (p.ImpuestosP is null) continue;

            ValidarTrasladosConsolidados(p, i + 1, fallas);
            ValidarRetencionesConsolidadas(p, i + 1, fallas);
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }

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

        // Only TrasladosP entries are checked against DR groups; a DR group with no matching
        // TrasladoP produces no failure here.
        foreach (ImpuestoDto tp in p.ImpuestosP!.TrasladosP)
        {
            var clave = (tp.Clave, tp.TipoFactor, tp.TasaOCuota);
            if (!trasladosDR.TryGetValue(clave, out var totalDR))
            {
                fallas.Add($"Pago #{indicePago}, TrasladoP (Clave={tp.Clave}, Factor={tp.TipoFactor}, Tasa={tp.TasaOCuota}): " +
                           $"IMP-009 no hay TrasladosDR con la misma combinación en los DocumentosRelacionados.");
                continue;
            }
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

    /// <summary>
    /// Same conversion and rounding as for traslados; RetencionesP is compared against the DR
    /// totals keyed only by Clave.
    /// </summary>
    private static void ValidarRetencionesConsolidadas(PagoIndividualDto p, int indicePago,
        List<string> fallas)
    {
        // Retenciones group by Clave alone, unlike traslados, so every RetencionDR with one Clave
        // folds into one total whatever its TipoFactor or rate.
        var retencionesDR = p.DocumentosRelacionados
            .SelectMany(dr => dr.RetencionesDR.Select(r => (R: r, Equivalencia: dr.EquivalenciaDR.GetValueOrDefault(1m))))
            .GroupBy(x => x.R.Clave)
            .ToDictionary(
                g => g.Key,
                g => (
                    Base: Math.Round(g.Sum(x => x.R.Base / x.Equivalencia), 2, MidpointRounding.AwayFromZero),
                    Importe: Math.Round(g.Sum(x => x.R.Importe / x.Equivalencia), 2, MidpointRounding.AwayFromZero)
                ));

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

/// <summary>
/// CFDI40-P-IMP-010: Si TrasladosP.TipoFactor = Exento no debe traer TasaOCuota ni ImporteP.
/// </summary>
public sealed partial class ReglaImpuestosPExentoSinImporte : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-010";
    public string Descripcion => "TrasladoP con TipoFactor=Exento no debe tener TasaOCuota ni ImporteP.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Exact, case-sensitive match on "Exento"; the null-conditional guards payments that have no
    /// ImpuestosP.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.ImpuestosP?.TrasladosP is { Count: > 0 } &&
                                p.ImpuestosP.TrasladosP.Any(t =>
                                    string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal)));
}
