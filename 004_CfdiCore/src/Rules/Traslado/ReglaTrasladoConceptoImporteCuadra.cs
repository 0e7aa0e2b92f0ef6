/*
 * Checks that every concept of a Traslado has an Importe equal, within the one-cent tolerance of
 * ToleranciaDecimal, to Cantidad times ValorUnitario rounded to two decimals. AplicaA only admits
 * Traslado contexts with a non-null Traslado, so Validar can use the null-forgiving operator.
 * Concepts are checked in order, and the first mismatch ends the scan with a fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-CON-004: el Importe de cada <see cref="ConceptoDto"/> del Traslado
/// debe cuadrar con Cantidad×ValorUnitario redondeado a dos decimales
/// (CFDI40167). Error fatal.
/// </summary>
public sealed class ReglaTrasladoConceptoImporteCuadra : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-CON-004";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T): Importe=Cantidad×ValorUnitario por concepto (CFDI40167).";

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
            // Rounds half away from zero, so 3 × 1.115 = 3.345 becomes 3.35, where rounding half
            // to even would give 3.34.
            var esperado = Math.Round(c.Cantidad * c.ValorUnitario, 2, MidpointRounding.AwayFromZero);
            // A gap of up to 0.01 inclusive passes: an Importe of 3.36 against an expected 3.35
            // passes, but 3.37 fails.
            if (!ToleranciaDecimal.AproximadamenteIgual(c.Importe, esperado))
            {
                // Only the first offending concept is reported. The message numbers it from 1,
                // while indiceConcepto keeps the zero-based index.
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Concepto #{i + 1} ('{c.Descripcion}'): Importe={c.Importe} no cuadra " +
                    $"con Cantidad×ValorUnitario={esperado} ({c.Cantidad}×{c.ValorUnitario}). CFDI40167.",
                    null,
                    new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["importe"] = c.Importe,
                        ["esperado"] = esperado
                    });
            }
        }

        // Reached when all concepts match, or when the list is empty.
        return ResultadoRegla.Ok(Codigo);
    }
}
