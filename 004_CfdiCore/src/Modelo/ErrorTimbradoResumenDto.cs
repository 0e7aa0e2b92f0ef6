/*
 * Immutable positional record holding one summary row, compared by value across all thirteen
 * components.
 */
using System;

namespace Cfdi.Core.Modelo;

/// <summary>
/// Only Tipo and Mensaje may be null.
/// </summary>
public sealed record ErrorTimbradoResumenDto(
    int Error,
    int Folio,
    TipoComprobante? Tipo,
    bool EsCancelacion,
    string TipoProcesoTexto,
    string NombreComercial,
    string Serie,
    string Receptor,
    decimal Total,
    string Moneda,
    DateTime FechaRegistro,
    string Clasificacion,
    string? Mensaje);
