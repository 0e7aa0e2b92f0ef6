/*
 * Immutable record gathering an invoice's header values with its Emisor, Receptor, Conceptos list
 * and Impuestos, compared by value.
 */
namespace Cfdi.Core.Modelo;

/// <summary>
/// Arguments from CfdiRelacionados onward are optional: they default to null, and EsAnticipo to
/// false. A copy with any of them set, such as UuidTimbrado, is made with a with-expression.
/// </summary>
public sealed record FacturaDto(
    int Folio, string Serie, string? FolioExterno,
    DateTime Fecha, string TipoDeComprobante, string FormaPago, string MetodoPago, string? CondicionesDePago,
    string Moneda, decimal? TipoCambio, decimal SubTotal, decimal Descuento, decimal Total,
    string LugarExpedicion, string? Exportacion, string UsoCFDI,
    EmisorDto Emisor, ReceptorDto Receptor, IReadOnlyList<ConceptoDto> Conceptos,
    ImpuestosComprobanteDto Impuestos,
    IReadOnlyList<UuidRelacionadoDto>? CfdiRelacionados = null,
    string? TipoRelacion = null,
    InformacionGlobalDto? InformacionGlobal = null,
    string? UuidTimbrado = null,
    DateTime? FechaTimbrado = null,
    string? EstadoFiscal = null,
    string? Confirmacion = null,
    ComercioExteriorDto? ComercioExterior = null,
    bool EsAnticipo = false,
    string? UuidSustituido = null);
