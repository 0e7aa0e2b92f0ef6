/*
 * Accepts TipoCambioUSD only if it is positive and its stored decimal scale is at most 6.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE121: TipoCambioUSD debe ser &gt; 0 con a lo más 6 decimales.
/// Codigo: CFDI40-CCE-121.
/// </summary>
public sealed class ReglaTipoCambioUsdPositivo : IReglaSat
{
    public string Codigo => "CFDI40-CCE-121";

    public string Descripcion => "TipoCambioUSD debe ser mayor que cero y con a lo más 6 decimales.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var tc = ctx.Factura.ComercioExterior.TipoCambioUSD;
        // Bits 16–23 of the fourth element of decimal.GetBits hold the scale, the stored count of
        // digits after the point. Trailing zeros count, so 20.0000000 has scale 7 and fails while
        // 20.5 has scale 1.
        int decimales = decimal.GetBits(tc)[3] >> 16 & 0xFF;
        if (tc > 0 && decimales <= 6) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"TipoCambioUSD ({tc}) debe ser mayor que cero y con a lo más 6 decimales (tiene {decimales}).",
            datos: new Dictionary<string, object?> { ["tipoCambioUsd"] = tc, ["decimales"] = decimales });
    }
}
