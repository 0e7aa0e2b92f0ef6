/*
 * Maps a TipoComprobante to one of the four stampers injected at construction. Each call for a
 * given type returns that same instance.
 */
using System;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

public sealed class TimbradorFactory : ITimbradorFactory
{
    private readonly TimbradorFactura _factura;
    private readonly TimbradorPago _pago;
    private readonly TimbradorTraslado _traslado;
    private readonly TimbradorDocumento _documento;

    public TimbradorFactory(
        TimbradorFactura factura,
        TimbradorPago pago,
        TimbradorTraslado traslado,
        TimbradorDocumento documento)
    {
        _factura = factura;
        _pago = pago;
        _traslado = traslado;
        _documento = documento;
    }

    /// <summary>
    /// Any value outside the four handled types throws ArgumentOutOfRangeException, carrying the
    /// offending value.
    /// </summary>
    public ITimbrador Resolver(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura   => _factura,
        TipoComprobante.Pago      => _pago,
        TipoComprobante.Traslado  => _traslado,
        TipoComprobante.Documento => _documento,
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado.")
    };
}
