/*
 * Immutable record holding one traslado document's header, amounts, issuer, receiver and concepts,
 * with optional Carta Porte and timbrado fields.
 */
namespace Cfdi.Core.Modelo;

/// <summary>
/// Omitted trailing arguments give UsoCFDI "S01" and null for the rest.
/// </summary>
public sealed record TrasladoDto(
    int Folio,
    string Serie,
    string FolioExterno,
    DateTime Fecha,
    string Moneda,
    decimal SubTotal,
    decimal Total,
    string LugarExpedicion,
    string Exportacion,
    EmisorDto Emisor,
    ReceptorDto Receptor,
    IReadOnlyList<ConceptoDto> Conceptos,
    string UsoCFDI = "S01",
    CartaPorteDto? CartaPorte = null,
    string? UuidTimbrado = null,
    DateTime? FechaTimbrado = null,
    string? EstadoFiscal = null);
