namespace Cfdi.Core.Pac;

/// <summary>
/// Resultado de una solicitud de cancelación ante el PAC.
/// </summary>
public sealed record ResultadoCancelacion(
    bool Aceptada,
    string CodigoEstatus,
    string Mensaje,
    byte[]? AcuseXml = null,
    bool PreviamenteCancelado = false,
    bool RechazoDefinitivo = false,
    bool FalloTransiente = false,
    bool NoSeLlamoAlPac = false,
    string? MotivoEnviado = null,
    string? SustitutoEnviado = null);
