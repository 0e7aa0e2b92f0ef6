/*
 * Checks that an Egreso Documento with exactly one related UUID does not exceed the matching
 * origin invoice total, but only when the two currencies differ. The same-currency case returns Ok
 * here and is left to IMP-001. Both totals are converted to MXN with each side's own exchange
 * rate. The tolerance then scales with the larger of the two factors. Cases that cannot be
 * converted mostly pass, except an origin in a foreign currency with no usable rate, which fails.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Documento;

public sealed class ReglaTotalNCExcedeOrigenMultimoneda : IReglaSat
{
    public string Codigo => "CFDI40-D-IMP-002";
    public string Descripcion => "Total NC con 1 UUID <= Total factura origen convertido a MXN (tol 0.01 x max factor cambio), solo cuando difieren monedas.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Documento) return false;
        if (ctx.Documento is null) return false;
        if (!string.Equals(ctx.Documento.TipoDeComprobante, TipoComprobanteSat.Egreso, StringComparison.Ordinal)) return false;
        if (ctx.Documento.CfdiRelacionados is not { Count: 1 }) return false;
        return ctx.FacturasOrigen is { Count: > 0 };
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var doc = ctx.Documento!;
        // The single relation is guaranteed by AplicaA's Count of 1 check.
        var uuid = doc.CfdiRelacionados![0].Uuid;
        // UUIDs are matched ignoring case. If no origin invoice matches, the rule passes.
        var origen = ctx.FacturasOrigen!.FirstOrDefault(f =>
            string.Equals(f.UuidTimbrado, uuid, StringComparison.OrdinalIgnoreCase));
        if (origen is null) return ResultadoRegla.Ok(Codigo);

        // Mismas monedas: usa la regla pura IMP-001 (compara directo).
        if (string.Equals(doc.Moneda, origen.Moneda, StringComparison.OrdinalIgnoreCase))
            return ResultadoRegla.Ok(Codigo);

        // XXX on either side has no conversion, so the comparison is skipped.
        if (string.Equals(doc.Moneda, MonedaSat.XXX, StringComparison.OrdinalIgnoreCase)
            || string.Equals(origen.Moneda, MonedaSat.XXX, StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // NC en moneda extranjera sin TipoCambio válido: no se verifica aquí.
        if (!string.Equals(doc.Moneda, MonedaSat.MXN, StringComparison.OrdinalIgnoreCase)
            && (doc.TipoCambio is null || doc.TipoCambio <= 0))
        {
            // A missing rate on the credit note passes. A missing rate on the origin fails, as
            // shown below.
            return ResultadoRegla.Ok(Codigo);
        }

        // Origen en moneda extranjera sin TipoCambio en BD: la regla no es verificable.
        if (!string.Equals(origen.Moneda, MonedaSat.MXN, StringComparison.OrdinalIgnoreCase)
            && (origen.TipoCambio is null || origen.TipoCambio <= 0))
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"IMP-002: factura origen {uuid} en {origen.Moneda} sin TipoCambio válido " +
                "en BD; NC≤origen no verificable.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["uuid"] = uuid,
                    ["monedaOrigen"] = origen.Moneda,
                    ["tipoCambioOrigen"] = origen.TipoCambio?.ToString() ?? "<null>",
                });
        }

        // Convertimos las dos a MXN con el factor correcto POR moneda.
        ConversionMonedaMxn.TryAMxn(doc.Total, doc.Moneda, doc.TipoCambio, out var totalNcMxn);
        // Both totals are now in MXN. Their return values are not checked, since the guards above
        // have already filtered out non-convertible inputs.
        ConversionMonedaMxn.TryAMxn(origen.Total, origen.Moneda, origen.TipoCambio, out var totalOrigenMxn);

        // Tolerancia: 0.01 * factor_cambio_máximo.
        var factorNc = ConversionMonedaMxn.FactorMxn(doc.Moneda, doc.TipoCambio)!.Value;
        var factorOrigen = ConversionMonedaMxn.FactorMxn(origen.Moneda, origen.TipoCambio)!.Value;
        // For example, factors 1 and 17.5 with a standard tolerance of 0.01 give an allowance of
        // 0.175 MXN.
        var tolerancia = ToleranciaDecimal.ToleranciaEstandar * Math.Max(factorNc, factorOrigen);

        // Only an excess counts. A credit note below the origin total always passes.
        if (totalNcMxn - totalOrigenMxn > tolerancia)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Total NC {totalNcMxn:0.##} MXN ({doc.Total:0.##} {doc.Moneda}) excede " +
                $"Total factura origen {totalOrigenMxn:0.##} MXN ({origen.Total:0.##} {origen.Moneda}) " +
                $"(UUID {uuid}, tol {tolerancia:0.####}). Apéndice 5 obliga NC ≤ origen.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["totalNcMxn"] = totalNcMxn,
                    ["totalOrigenMxn"] = totalOrigenMxn,
                    ["totalNcOrig"] = doc.Total,
                    ["totalOrigenOrig"] = origen.Total,
                    ["monedaNC"] = doc.Moneda,
                    ["monedaOrigen"] = origen.Moneda,
                    ["uuid"] = uuid,
                    ["tolerancia"] = tolerancia,
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
