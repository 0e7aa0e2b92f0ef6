/*
 * Immutable cancellation request for the PAC; omitted optional fields default to null, a zero
 * total and the test environment.
 */
namespace Cfdi.Core.Pac;

public sealed record SolicitudCancelacion(
    string RfcEmisor,
    string Uuid,
    string Motivo,
    string? FolioSustitucion = null,
    string? RfcReceptor = null,
    decimal Total = 0m,
    System.Security.Cryptography.X509Certificates.X509Certificate2? Certificado = null,
    bool EsAmbientePruebas = true);
