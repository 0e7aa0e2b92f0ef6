using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-172. Por cada mercancía, el <c>ValorDolares</c> debe corresponder a
/// <c>round(Σ Importe de los conceptos de la mercancía × TipoCambio / TipoCambioUSD, 2)</c>,
/// con tolerancia de 0.02. Si <c>TipoCambio</c> es <c>1</c> (Moneda <c>USD</c>), la conversión
/// se reduce a <c>Importe / TipoCambioUSD</c>.
/// </summary>
public sealed class ReglaValorDolaresFormula : IReglaSat
{
    private const decimal Tolerancia = 0.02m;

    /// <inheritdoc />
    public string Codigo => "CFDI40-CCE-172";

    /// <inheritdoc />
    public string Descripcion => "ValorDolares por NoIdentificacion ≈ round(Importe × TipoCambio / TipoCambioUSD, 2) (tolerancia 0.02).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura;
        var cce = factura.ComercioExterior;

        // Cuando Moneda es USD, TipoCambio es 1 por convención SAT.
        var tipoCambio = factura.TipoCambio.GetValueOrDefault(1m);
        var tipoCambioUsd = cce.TipoCambioUSD;

        // A zero or negative TipoCambioUSD is replaced by 1 so the division below cannot throw;
        // the check then compares against the unconverted amount.
        if (tipoCambioUsd <= 0m)
        {
            // Evitamos división por cero.
            tipoCambioUsd = 1m;
        }

        // Concepts without NumeroIdentificacion are left out, and concepts sharing an id are
        // summed, so the comparison is per id and not per line. Matching is ordinal, so case and
        // spacing must agree exactly.
        var importesPorId = factura.Conceptos
            .Where(c => !string.IsNullOrWhiteSpace(c.NumeroIdentificacion))
            .GroupBy(c => c.NumeroIdentificacion!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Importe), StringComparer.Ordinal);

        foreach (var grupo in cce.Mercancias.GroupBy(m => m.NoIdentificacion, StringComparer.Ordinal))
        {
            // A merchandise id with no matching concept is expected to be worth 0, so any nonzero
            // ValorDolares for it fails.
            var importe = importesPorId.TryGetValue(grupo.Key, out var i) ? i : 0m;
            // Example: Importe 10000, TipoCambio 17.25, TipoCambioUSD 17.50 gives 9857.142… and
            // rounds to 9857.14; AwayFromZero sends an exact .005 upward.
            var esperado = Math.Round(importe * tipoCambio / tipoCambioUsd, 2, MidpointRounding.AwayFromZero);
            var suma = grupo.Sum(m => m.ValorDolares);

            // Only the first mismatching id is reported; the remaining groups are not checked.
            if (Math.Abs(suma - esperado) > Tolerancia)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"El ValorDolares ({suma}) de la mercancía '{grupo.Key}' no coincide con el valor esperado ({esperado}) según la conversión Importe × TipoCambio / TipoCambioUSD.",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = grupo.Key, ["valorDolares"] = suma, ["esperado"] = esperado });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
