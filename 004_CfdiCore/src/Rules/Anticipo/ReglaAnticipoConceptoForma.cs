/*
 * Checks the literal form of the single anticipo concept, returning at the first mismatch in unit,
 * quantity, then description order.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Anticipo;

/// <summary>
/// The anticipo concept must match the literal form required by SAT Apendice 6.
/// Comparisons are ordinal, so case and accent are significant; amounts
/// (ValorUnitario, Importe) are not checked here.
/// </summary>
public sealed class ReglaAnticipoConceptoForma : IReglaSat
{
    public string Codigo => "CFDI40-ANT-002";
    public string Descripcion => "Concepto de anticipo: ClaveUnidad ACT, Cantidad 1, Descripcion \"Anticipo del bien o servicio\".";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Requiring exactly one concept makes the [0] index in Validar safe; a wrong concept count is
    /// reported by CFDI40-ANT-001 instead, so this rule stays silent then.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => AplicaAnticipo.Es(ctx) && ctx.Factura.Conceptos.Count == 1;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var concepto = ctx.Factura.Conceptos[0];

        if (!string.Equals(concepto.ClaveUnidad, "ACT", StringComparison.Ordinal))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"ClaveUnidad del anticipo debe ser \"ACT\"; es \"{concepto.ClaveUnidad}\".");

        // Decimal comparison ignores scale, so 1.00 passes while 0.5 or 2 fails.
        if (concepto.Cantidad != 1m)
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"Cantidad del anticipo debe ser 1; es {concepto.Cantidad}.");

        // Exact ordinal match: a trailing space, different capitals or a missing accent each fail.
        if (!string.Equals(concepto.Descripcion, "Anticipo del bien o servicio", StringComparison.Ordinal))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"Descripcion del anticipo debe ser \"Anticipo del bien o servicio\"; es \"{concepto.Descripcion}\".");

        return ResultadoRegla.Ok(Codigo);
    }
}
