/*
 * Compares TotalUSD with the sum of all mercancías' ValorDolares after rounding both to 2
 * decimals.
 */
using System.Linq;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE122: TotalUSD == suma de ValorDolares de las mercancías (2 decimales).
/// Codigo: CFDI40-CCE-122.
/// </summary>
public sealed class ReglaTotalUsdSumaValorDolares : IReglaSat
{
    public string Codigo => "CFDI40-CCE-122";

    public string Descripcion => "TotalUSD = suma de ValorDolares de las mercancías (2 decimales).";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        // Both sides are rounded half away from zero before the comparison. A sum of 100.004
        // becomes 100.00 and matches a TotalUSD of 100.00, while 100.005 becomes 100.01. With no
        // mercancías the sum is 0.
        var suma = Math.Round(cce.Mercancias.Sum(m => m.ValorDolares), 2, MidpointRounding.AwayFromZero);
        var total = Math.Round(cce.TotalUSD, 2, MidpointRounding.AwayFromZero);

        if (suma == total)
            return ResultadoRegla.Ok(Codigo);

        // The message shows the unrounded TotalUSD next to the rounded sum.
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"TotalUSD ({cce.TotalUSD}) no coincide con la suma de ValorDolares ({suma}).",
            datos: new Dictionary<string, object?> { ["totalUsd"] = cce.TotalUSD, ["suma"] = suma });
    }
}
