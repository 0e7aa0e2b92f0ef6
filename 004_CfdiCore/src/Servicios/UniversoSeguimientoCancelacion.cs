using System;
using System.Collections.Generic;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Las tablas espejo donde el seguimiento de cancelacion busca por UUID: las de
/// los tipos que se timbran con circuito cerrado. Son lo mismo que usa la consulta
/// al SAT, asi no se puede pedir un seguimiento para un tipo que no esta vigilado.
/// </summary>
public static class UniversoSeguimientoCancelacion
{
    /// <summary>
    /// Rango de fechas del seguimiento: desde <see cref="Desde"/> hasta el final del dia de hoy.
    /// </summary>
    public static (DateTime Desde, DateTime Hasta) Rango(DateTime hoy)
        => (Desde, hoy.Date.AddDays(1));

    /// <summary>
    /// Fixed lower bound of the follow-up window. Receipts dated before it are outside the range.
    /// </summary>
    public static readonly DateTime Desde = new DateTime(2026, 5, 1);

    /// <summary>
    /// Traslado is not in this list, so cancellation follow-up never covers transfers.
    /// </summary>
    public static IReadOnlyList<TipoComprobante> Tipos { get; } =
    [
        TipoComprobante.Factura,
        TipoComprobante.Pago,
        TipoComprobante.Documento
    ];
}
