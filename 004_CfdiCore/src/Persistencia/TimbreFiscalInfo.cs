namespace Cfdi.Core.Persistencia;

/// <summary>
/// Datos del timbre fiscal digital (TFD) devueltos por el PAC.
/// </summary>
/// <param name="Uuid">Folio fiscal (UUID) asignado por el SAT.</param>
/// <param name="FechaTimbrado">Fecha y hora de certificación (atributo FechaTimbrado del TFD).</param>
/// <param name="NoCertificadoSat">Número de serie del certificado del SAT (NoCertificadoSAT).</param>
/// <param name="SelloSat">Sello digital del SAT (atributo SelloSAT del TFD).</param>
/// <param name="SelloCfd">Sello del comprobante emitido (atributo SelloCFD del TFD).</param>
/// <param name="SelloEmisor">Sello del comprobante del emisor.</param>
/// <param name="QrUrl">URL de verificación para el código QR.</param>
public sealed record TimbreFiscalInfo(
    string Uuid,
    DateTime FechaTimbrado,
    string NoCertificadoSat,
    string SelloSat,
    string SelloCfd,
    string SelloEmisor,
    string QrUrl);
