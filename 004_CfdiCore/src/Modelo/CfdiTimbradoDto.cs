/*
 * Immutable record holding a stamped CFDI's SAT certification data, both XML texts and
 * cancellation state; MotivoSat and FolioRelacionado are optional and default to null.
 */
using System;

namespace Cfdi.Core.Modelo;

/// <summary>
/// DTO de un CFDI ya timbrado.
/// </summary>
public sealed record CfdiTimbradoDto(
    TipoComprobante Tipo,
    int Folio,
    string Uuid,
    string FechaCertificacion,
    string CertificadoSat,
    string SelloSat,
    string SelloCfd,
    string CadenaSat,
    string Qr,
    string XmlCfdi,
    string XmlOriginal,
    bool Cancelado,
    DateTime? FechaCancelacion,
    DateTime? FechaSolicitudCancelacion,
    string CadenaCancelacion,
    string ErrorCancelacion,
    string MotivoSat = null,
    int? FolioRelacionado = null
)
{
    /// <summary>
    /// False when XmlCfdi is null, empty or only whitespace, so callers can test for usable XML
    /// before reading it.
    /// </summary>
    public bool TieneXml => !string.IsNullOrWhiteSpace(XmlCfdi);
}
