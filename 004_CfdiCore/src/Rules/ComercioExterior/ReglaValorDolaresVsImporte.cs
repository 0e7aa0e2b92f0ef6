/*
 * Applies to USD invoices that carry a Comercio Exterior complement. It sums concept Importe per
 * identification number and compares that with the summed ValorDolares of the goods sharing the
 * NoIdentificacion. The first group that differs by more than 0.02 gives a fatal failure. Concepts
 * with a blank identification are left out of the totals.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-157. Por cada mercancía, Σ <c>ValorDolares</c> debe igualar (tolerancia 0.02)
/// el <c>Importe</c> del concepto cuyo <c>NoIdentificacion</c> coincide.
/// Solo aplica con Moneda <c>USD</c>.
/// </summary>
public sealed class ReglaValorDolaresVsImporte : IReglaSat
{
    private const decimal Tolerancia = 0.02m;

    /// <inheritdoc />
    public string Codigo => "CFDI40-CCE-157";

    /// <inheritdoc />
    public string Descripcion => "Por NoIdentificacion, Σ ValorDolares de mercancías ≈ Σ Importe (USD) de conceptos (tolerancia 0.02).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => AplicaCce.Tiene(ctx)
            && string.Equals(ctx.Factura.Moneda?.Trim(), "USD", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura;
        var cce = factura.ComercioExterior;
        // Grouping on both sides uses ordinal, case-sensitive keys, so 'ABC' and 'abc' form
        // separate groups and never match each other.
        var importesPorId = factura.Conceptos
            .Where(c => !string.IsNullOrWhiteSpace(c.NumeroIdentificacion))
            .GroupBy(c => c.NumeroIdentificacion!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Importe), StringComparer.Ordinal);

        // Only identifiers present among the goods are iterated, so a concept without matching
        // goods is never checked.
        foreach (var grupo in cce.Mercancias.GroupBy(m => m.NoIdentificacion, StringComparer.Ordinal))
        {
            var sumaDolares = grupo.Sum(m => m.ValorDolares);
            // An identifier with no concept is compared against zero. For example, goods worth
            // 150.00 with no matching concept fail.
            var importe = importesPorId.TryGetValue(grupo.Key, out var i) ? i : 0m;

            // A difference of exactly 0.02 passes: 100.00 against 100.02 passes, while 100.00
            // against 100.03 fails.
            if (Math.Abs(sumaDolares - importe) > Tolerancia)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"La suma de ValorDolares ({sumaDolares}) de la mercancía '{grupo.Key}' no coincide con el Importe del concepto ({importe}).",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = grupo.Key, ["valorDolares"] = sumaDolares, ["importe"] = importe });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
