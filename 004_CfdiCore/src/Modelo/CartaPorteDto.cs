/*
 * Immutable records nest into one transport document: CartaPorteDto holds its locations, goods and
 * transport figure, and each UbicacionDto carries a DomicilioDto address.
 */
using System;
using System.Collections.Generic;

namespace Cfdi.Core.Modelo
{
    public sealed record class CartaPorteDto(
        string IdCCP,
        string TranspInternac,
        decimal TotalDistRec,
        IReadOnlyList<UbicacionDto> Ubicaciones,
        MercanciasDto Mercancias,
        FiguraTransporteDto FiguraTransporte);

    /// <summary>
    /// DistanciaRecorrida defaults to null, so callers may omit it.
    /// </summary>
    public sealed record class UbicacionDto(
        string TipoUbicacion,
        string RFCRemitenteDestinatario,
        string NombreRemitenteDestinatario,
        DateTime FechaHoraSalidaLlegada,
        DomicilioDto Domicilio,
        decimal? DistanciaRecorrida = null);

    /// <summary>
    /// Only NumeroInterior is optional; every other address field must be passed.
    /// </summary>
    public sealed record class DomicilioDto(
        string Calle,
        string NumeroExterior,
        string Municipio,
        string Estado,
        string Pais,
        string CodigoPostal,
        string? NumeroInterior = null);


}
