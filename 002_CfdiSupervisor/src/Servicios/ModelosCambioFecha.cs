using Cfdi.Core.Modelo;
using System;

namespace Cfdi.Supervisor.Servicios;

/// <summary>Lo mínimo que el WinForms necesita para atender una solicitud de cambio de fecha:
/// tipo, folio, RFC, las fechas original y nueva del cambio, y la razón.</summary>
public sealed record SolicitudCambioFecha(
    TipoComprobante Tipo,
    int Folio,
    string Rfc,
    DateTime FechaVieja,
    DateTime FechaNueva,
    string Razon);

/// <summary>Resultado de atender una solicitud de cambio de fecha: si salió bien o el mensaje de error.</summary>
public sealed record ResultadoCambioFecha(
    SolicitudCambioFecha Solicitud,
    bool Exito,
    string? MensajeError);

/// <summary>Un objetivo de timbrado para el lote de pruebas: el tipo y el folio del comprobante,
/// más los datos extra (serie, receptor, total y moneda).</summary>
public sealed record ObjetivoTimbrado(
    TipoComprobante Tipo,
    int Folio,
    string? Serie,
    string? Receptor,
    decimal Total,
    string? Moneda);

/// <summary>Resultado de timbrar un objetivo del lote: el UUID recién timbrado si el timbrado salió bien,
/// o el motivo del fallo si no.</summary>
public sealed record ResultadoTimbradoLote(
    ObjetivoTimbrado Objetivo,
    bool Exito,
    string? Uuid,
    string? MensajeError);

/// <summary>Progreso del lote: cuántos objetivos se han terminado de procesar (exitosos o no) de un total,
/// más el que está procesándose en este momento.</summary>
public sealed record ProgresoTimbradoLote(
    int Completados,
    int Total,
    ObjetivoTimbrado ObjetivoActual);
