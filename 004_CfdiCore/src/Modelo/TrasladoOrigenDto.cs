namespace Cfdi.Core.Modelo;

/// <summary>
/// Snapshot tipado de un rengl?n de <c>M_DOCUMENTOS_TRASLADO_ORIGEN</c> mapeado
/// a un impuesto de traslado del CFDI.
/// </summary>
public sealed record TrasladoOrigenDto(
    string Impuesto,
    string TipoFactor,
    decimal? TasaOCuota,
    decimal Base,
    decimal Importe);
