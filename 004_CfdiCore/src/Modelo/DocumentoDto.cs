/*
 * Immutable record holding one document's header, parties, concept lines and taxes, with trailing
 * optional relation and stamping fields.
 */
namespace Cfdi.Core.Modelo;

using System;
using System.Collections.Generic;

/// <summary>
/// Equality compares the list parameters by reference; UsoCFDI becomes "G01" only when omitted, not
/// when null is passed.
/// </summary>
public sealed record DocumentoDto(
    int Folio,
    string? Serie,
    string? FolioExterno,
    DateTime Fecha,
    string? TipoDeComprobante,
    string? FormaPago,
    string? MetodoPago,
    string? Moneda,
    decimal? TipoCambio,
    decimal SubTotal,
    decimal Total,
    string? LugarExpedicion,
    string? Exportacion,
    EmisorDto? Emisor,
    ReceptorDto? Receptor,
    IReadOnlyList<ConceptoDto> Conceptos,
    ImpuestosComprobanteDto? Impuestos,
    IReadOnlyList<UuidRelacionadoDto>? CfdiRelacionados = null,
    string? TipoRelacion = null,
    string? UsoCFDI = "G01",
    string? UuidTimbrado = null,
    DateTime? FechaTimbrado = null,
    string? EstadoFiscal = null,
    string? CondicionesDePago = null);
