/*
 * Checks each cross-currency related document on its own. ImpPagado must lie between a lower and
 * an upper bound, which a shared conversion helper computes from ImpPagado, EquivalenciaDR and the
 * decimal count of MonedaDR. The inner loop visits every document of every payment, skips
 * same-currency ones and records both 1-based positions. All out-of-range documents are then
 * reported together as one Fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-024 (v4.0.17): cuando <c>MonedaDR ≠ MonedaP</c>, cada
/// <c>ImpPagado</c> en <c>DoctoRelacionado</c> debe estar dentro del margen
/// <c>[inferior, superior]</c> calculado individualmente.
/// </summary>
public sealed class ReglaImpPagadoDentroDeMargenVariacion : IReglaSat
{
    /// <summary>
    /// Supplies the decimal count of MonedaDR, not MonedaP, because the margin is computed in the
    /// document's currency.
    /// </summary>
    private readonly ICatalogoMoneda _catalogo;

    public ReglaImpPagadoDentroDeMargenVariacion(ICatalogoMoneda catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-024";

    public string Descripcion =>
        "Cuando MonedaDR ≠ MonedaP, cada ImpPagado debe estar dentro del margen " +
        "[inferior, superior] calculado individualmente.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                   !string.Equals(dr.MonedaDR, p.MonedaP, StringComparison.Ordinal)));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var pagoInd = pago.Pagos[i];
            for (int j = 0; j < pagoInd.DocumentosRelacionados.Count; j++)
            {
                var dr = pagoInd.DocumentosRelacionados[j];
                if (string.Equals(dr.MonedaDR, pagoInd.MonedaP, StringComparison.Ordinal)) continue;

                var decimalesDR = _catalogo.Decimales(dr.MonedaDR);
                // A MonedaDR missing from the catalog is skipped, so an unknown currency never
                // produces a failure.
                if (decimalesDR is null) continue;

                // When the helper cannot compute the bounds it returns false, and the document is
                // skipped without failing.
                if (!ConversionMonedaPago.TryCalcularLimitesMargen(
                        dr.ImpPagado, dr.EquivalenciaDR, decimalesDR.Value,
                        out var limInf, out var limSup))
                    continue;

                // Both bounds are inclusive: a value equal to limInf or limSup passes.
                if (dr.ImpPagado < limInf || dr.ImpPagado > limSup)
                {
                    fallas.Add(
                        $"Pago #{i + 1}, DR #{j + 1}: ImpPagado {dr.ImpPagado} " +
                        $"fuera del margen [{limInf}, {limSup}] " +
                        $"(MonedaDR={dr.MonedaDR}, EquivalenciaDR={dr.EquivalenciaDR})");
                }
            }
        }

        return fallas.Count > 0
            ? ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas })
            : ResultadoRegla.Ok(Codigo);
    }
}
