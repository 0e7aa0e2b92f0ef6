/*
 * Checks that an Egreso Documento with exactly one related UUID does not exceed its origin invoice
 * total when both share a currency. Differing currencies are left to IMP-002.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

public sealed class ReglaTotalNCNoExcedeOrigen : IReglaSat
{
    public string Codigo => "CFDI40-D-IMP-001";
    public string Descripcion => "Total NC con 1 UUID <= Total factura origen (+/-0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    /// <summary>
    /// Decimal arithmetic is exact. A gap of 100.01 against 100.00 equals 0.01 and passes, while
    /// 100.02 fails.
    /// </summary>
    private const decimal Tolerancia = 0.01m;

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
        var uuid = doc.CfdiRelacionados![0].Uuid;
        var origen = ctx.FacturasOrigen!.FirstOrDefault(f =>
            string.Equals(f.UuidTimbrado, uuid, StringComparison.OrdinalIgnoreCase));
        // A related UUID with no loaded origin invoice passes rather than failing.
        if (origen is null) return ResultadoRegla.Ok(Codigo);

        if (!string.Equals(doc.Moneda, origen.Moneda, StringComparison.OrdinalIgnoreCase))
            return ResultadoRegla.Ok(Codigo);                            // IMP-002 lo cubre

        if (doc.Total - origen.Total > Tolerancia)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Total NC {doc.Total:0.##} excede Total factura origen {origen.Total:0.##} " +
                $"(UUID {uuid}). Apéndice 5 obliga NC ≤ origen.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["totalNC"] = doc.Total,
                    ["totalOrigen"] = origen.Total,
                    ["uuid"] = uuid,
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
