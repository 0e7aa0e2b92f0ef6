/*
 * Checks that each group of sample mercancías (fracción 9801000100) sharing a NoIdentificacion
 * declares no more total ValorDolares than the summed Descuento of the conceptos with that same
 * identifier. Samples are filtered first. The conceptos are then summed into a lookup by
 * identifier, and each sample group is compared against it, stopping at the first group that
 * exceeds its discount.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE163/CCE164: las mercancías con fracción arancelaria 9801000100 (muestras) deben
/// cumplir ValorDolares de la mercancía ≤ Descuento del concepto del mismo
/// NoIdentificacion. Codigo: CFDI40-CCE-163.
/// </summary>
public sealed class ReglaMuestras9801 : IReglaSat
{
    /// <summary>
    /// Compared ordinally, so the fracción must match exactly, with no trimming.
    /// </summary>
    private const string FraccionMuestras = "9801000100";

    public string Codigo => "CFDI40-CCE-163";

    public string Descripcion => "Mercancías con fracción de muestras 9801000100 deben tener ValorDolares ≤ Descuento del concepto (por NoIdentificacion) (CCE163/164).";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var muestras = f.ComercioExterior.Mercancias
            .Where(m => string.Equals(m.FraccionArancelaria, FraccionMuestras, StringComparison.Ordinal))
            .ToList();

        // With no samples there is nothing to compare, so the conceptos are never grouped.
        if (muestras.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        // Suma de Descuento por NoIdentificacion dentro de conceptos.
        var descuentoPorIdent = f.Conceptos
            .Where(c => !string.IsNullOrWhiteSpace(c.NumeroIdentificacion))
            .GroupBy(c => c.NumeroIdentificacion, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Descuento), StringComparer.Ordinal);

        // Sample lines with the same NoIdentificacion are judged together: lines of 30 and 20
        // against a concepto Descuento of 40 give 50 > 40 and fail.
        foreach (var mLote in muestras.GroupBy(m => m.NoIdentificacion, StringComparer.Ordinal))
        {
            var valorDolares = mLote.Sum(m => m.ValorDolares);
            // A sample whose identifier matches no concepto is compared with 0, so any positive
            // ValorDolares fails.
            var descuento = descuentoPorIdent.TryGetValue(mLote.Key, out var d) ? d : 0m;
            if (valorDolares > descuento)
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"La muestra '{mLote.Key}' (fracción {FraccionMuestras}) declara ValorDolares ({valorDolares}) " +
                    $"mayor que el Descuento del concepto ({descuento}).",
                    datos: new Dictionary<string, object?>
                    {
                        ["noIdentificacion"] = mLote.Key,
                        ["valorDolares"] = valorDolares,
                        ["descuento"] = descuento
                    });
        }
        // Reached only when every sample group stays within its discount; equality passes.
        return ResultadoRegla.Ok(Codigo);
    }
}
