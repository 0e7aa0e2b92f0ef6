/*
 * Immutable records carry comprobante data with no logic of their own: concepts with their tax
 * lists and optional third-party data, the values that identify a cancelable document, and ERP
 * source data made of fields and movements. Records compare by value.
 */
using System.Collections.Generic;

namespace Cfdi.Core.Modelo;

/// <summary>
/// Only Marca is required; the other description parts default to null.
/// </summary>
public sealed record DescripcionEspecificaCceDto(
    string Marca,
    string? Modelo = null,
    string? SubModelo = null,
    string? NumeroSerie = null);

/// <summary>
/// Importe is stored as passed. Nothing here derives it from Cantidad times ValorUnitario.
/// </summary>
public sealed record ConceptoDto(
    string ClaveProdServ,
    string ClaveUnidad,
    decimal Cantidad,
    string Descripcion,
    decimal ValorUnitario,
    decimal Importe,
    decimal Descuento,
    string ObjetoImp,
    IReadOnlyList<ImpuestoDto> ImpuestosTrasladados,
    IReadOnlyList<ImpuestoDto> ImpuestosRetenidos,
    string? NumeroIdentificacion = null,
    string? Unidad = null,
    string? CuentaPredial = null,
    ACuentaTercerosDto? AcuentaTerceros = null);

public sealed record ACuentaTercerosDto(
    string Rfc,
    string Nombre,
    string RegimenFiscal,
    string DomicilioFiscal);

public sealed record DatosCfdiCancelable(
    string Uuid,
    string RfcEmisor,
    string RfcReceptor,
    decimal Total);

public sealed record DatosErpComprobante(
    TipoComprobante Tipo,
    int Folio,
    IReadOnlyList<CampoErp> Campos,
    IReadOnlyList<MovimientoErp> Movimientos);
