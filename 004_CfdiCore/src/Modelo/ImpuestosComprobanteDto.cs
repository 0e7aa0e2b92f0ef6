/*
 * Holds a comprobante's transferred and withheld tax totals and their tax lists, and Vacio gives
 * zero totals with empty lists.
 */
namespace Cfdi.Core.Modelo;

/// <summary>
/// Totales de Impuestos del comprobante.
/// </summary>
public sealed record ImpuestosComprobanteDto(
    decimal TotalImpuestosTrasladados,
    decimal TotalImpuestosRetenidos,
    IReadOnlyList<ImpuestoDto> Trasladados,
    IReadOnlyList<ImpuestoDto> Retenidos
)
{
    /// <summary>
    /// This is expression-bodied, so each read builds a new record, but the empty lists reuse the
    /// shared instances from Array.Empty.
    /// </summary>
    public static ImpuestosComprobanteDto Vacio =>
        new(0, 0, Array.Empty<ImpuestoDto>(), Array.Empty<ImpuestoDto>());
}
