/*
 * Rejects a Traslado when any concept has an ObjetoImp other than the code "01". It runs only for
 * Traslado contexts that have a Traslado DTO. Concepts are checked in order, and it stops at the
 * first offender with a fatal result carrying that concept's zero-based index and the value found.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-CON-001: cada concepto del Traslado debe declarar Objeto de Impuesto
/// 01 (No objeto de impuesto), o el SAT rechaza el comprobante (CFDI40170/72).
/// </summary>
public sealed class ReglaTrasladoConceptoObjetoImp01 : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-CON-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T) exige ObjetoImp=01 por concepto (CFDI40170/72).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Traslado;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dto = ctx.Traslado!;
        var conceptos = dto.Conceptos;
        for (var i = 0; i < conceptos.Count; i++)
        {
            var c = conceptos[i];
            // The comparison is ordinal and case-sensitive with no trimming, so " 01", "1" or a
            // null ObjetoImp all fail.
            if (!string.Equals(c.ObjetoImp, "01", StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Concepto #{i + 1} ('{c.Descripcion}') tiene ObjetoImp='{c.ObjetoImp}'; " +
                    "Traslado (T) exige '01' (no objeto de impuesto). CFDI40170/72.",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["objetoImp"] = c.ObjetoImp
                    });
            }
        }

        // An empty concept list also passes.
        return ResultadoRegla.Ok(Codigo);
    }
}
