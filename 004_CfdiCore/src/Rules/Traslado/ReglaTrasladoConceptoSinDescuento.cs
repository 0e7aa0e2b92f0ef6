/*
 * Fails a Traslado as soon as one concept has a nonzero Descuento. The message gives that
 * concept's one-based number, and the data gives its zero-based index and the amount. When no
 * concept offends, or there are no concepts, it returns Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-CON-003: ningún concepto del Traslado puede declarar Descuento
/// (CFDI40111).
/// </summary>
public sealed class ReglaTrasladoConceptoSinDescuento : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-CON-003";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T): conceptos sin Descuento (CFDI40111).";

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
            // Any nonzero amount counts, including negatives and values as small as 0.001. Decimal
            // equality treats 0.00 as equal to zero.
            if (c.Descuento != 0m)
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Concepto #{i + 1} ('{c.Descripcion}') declara Descuento={c.Descuento}; " +
                    $"Traslado (T) prohíbe Descuento. CFDI40111.",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["descuento"] = c.Descuento
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
