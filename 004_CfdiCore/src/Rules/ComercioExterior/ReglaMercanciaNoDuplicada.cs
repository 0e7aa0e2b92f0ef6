/*
 * Detects repeated CCE mercancías by comparing the number of distinct (NoIdentificacion,
 * FraccionArancelaria) pairs with the length of the list.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-153: No se repiten mercancías con la misma combinación
/// (NoIdentificacion, FraccionArancelaria).
/// </summary>
[ReglaSat("CFDI40-CCE-153")]
public sealed class ReglaMercanciaNoDuplicada : IReglaSat
{
    public string Codigo => "CFDI40-CCE-153";
    public string Descripcion => "No se repiten mercancías con la misma combinación (NoIdentificacion, FraccionArancelaria).";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        // Tuple equality compares each string ordinally and treats two nulls as equal. Two
        // mercancías that share an ID and both lack a fraction therefore count as duplicates.
        var distintas = cce.Mercancias
            .Select(m => (m.NoIdentificacion, m.FraccionArancelaria))
            .Distinct()
            .Count();

        // For example, three mercancías where two are ("A1", "8471") give distintas 2 against a
        // Count of 3, and the rule fails. An empty list gives 0 == 0 and passes.
        if (distintas == cce.Mercancias.Count)
            return ResultadoRegla.Ok(Codigo);

        // Only the two counts are reported, not which pairs repeat.
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            "Existen mercancías duplicadas con la misma combinación (NoIdentificacion, FraccionArancelaria).",
            datos: new Dictionary<string, object?>
            {
                ["distintas"] = distintas,
                ["total"] = cce.Mercancias.Count
            });
    }
}
