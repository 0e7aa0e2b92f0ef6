/*
 * Immutable record grouping pedimento, origin-certificate and USD exchange-rate and total values
 * with issuer, receiver and goods data.
 */
using System.Collections.Generic;

namespace Cfdi.Core.Modelo;

/// <summary>
/// MotivoTraslado, Propietarios and Destinatarios default to null, not empty lists.
/// </summary>
public sealed record ComercioExteriorDto(
    string ClaveDePedimento,
    int CertificadoOrigen,
    string NumCertificadoOrigen,
    string NumeroExportadorConfiable,
    string Incoterm,
    string Observaciones,
    decimal TipoCambioUSD,
    decimal TotalUSD,
    EmisorCceDto Emisor,
    ReceptorCceDto Receptor,
    IReadOnlyList<MercanciaCceDto> Mercancias,
    string MotivoTraslado = null,
    IReadOnlyList<PropietarioCceDto> Propietarios = null,
    IReadOnlyList<DestinatarioCceDto> Destinatarios = null
);
