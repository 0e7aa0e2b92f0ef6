/*
 * Immutable records describing an issued CFDI: insurance data, the transport figures involved, a
 * per-document summary, and a cancellation view that wraps that summary with optional cancellation
 * details. Being records, instances compare by value.
 */
using System;
using System.Collections.Generic;

namespace Cfdi.Core.Modelo;

#region DTO de escritura (registro de CFDI emitido)

public sealed record SegurosDto(string? AseguraRespCivil, string? PolizaRespCivil);

public sealed record FiguraTransporteDto(IReadOnlyList<TipoFiguraDto> TiposFigura);

public sealed record TipoFiguraDto(
    string TipoFigura,   // clavetipofigura SAT/CFDI (01=Operador, 02=Propietario, 03=Arrendador, 04=Notificado)
    string NombreFigura,
    string? RFCFigura,
    string? NumLicencia);

public sealed record CfdiResumenDto(
    TipoComprobante Tipo,
    int Folio,
    string? Serie,
    DateTime Fecha,
    string Receptor,
    string RfcReceptor,
    decimal Total,
    string Moneda,
    string Uuid,
    EstadoFiscalCfdi Estado);

/// <summary>
/// The last four parameters default to null, so callers may pass only the summary, ERP cancellation
/// date, SAT reason and related folio.
/// </summary>
public sealed record CfdiResumenCancelacionDto(
    CfdiResumenDto Resumen,
    DateTime? FechaCancelacionErp,
    string? MotivoSat,
    int? FolioRelacionado,
    DateTime? FechaCancelacionDocumento = null,
    DateTime? FechaSolicitudCancelacionErp = null,
    int? CanceladaPorErp = null,
    string? UuidRelacionado = null);

#endregion
