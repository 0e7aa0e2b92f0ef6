/*
 * Requires that no Traslado concept lists transferred or withheld taxes. For each concept in order
 * it counts both tax collections. It fails fatally at the first concept where either count is
 * above zero, and puts both counts in the message and data so the caller can see which kind was
 * present.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-CON-002: ningún concepto del Traslado puede declarar impuestos
/// (ni trasladados ni retenciones) — CFDI40172.
/// </summary>
public sealed class ReglaTrasladoConceptoSinImpuestos : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-CON-002";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T): conceptos sin impuestos (CFDI40172).";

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
            // Count is read directly with no null check. A null collection would throw, and
            // ValidadorCompuesto would record that as an exception result instead of a rule
            // failure.
            var trasladados = c.ImpuestosTrasladados.Count;
            var retenidos = c.ImpuestosRetenidos.Count;
            // A concept with one transferred tax and no withheld taxes fails, just as one with
            // only withheld taxes does.
            if (trasladados > 0 || retenidos > 0)
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Concepto #{i + 1} ('{c.Descripcion}') declara impuestos " +
                    $"(trasladados={trasladados}, retenidos={retenidos}); Traslado (T) " +
                    $"no admite impuestos por concepto. CFDI40172.",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["trasladados"] = trasladados,
                        ["retenidos"] = retenidos
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
