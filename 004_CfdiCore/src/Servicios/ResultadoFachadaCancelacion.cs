using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Resultado de cancelar. Aceptada=true solo cuando el SAT dio acuse; el registro local de la
/// cancelación lo escribe el llamador.
/// </summary>
public sealed record ResultadoFachadaCancelacion(
    bool Aceptada,
    string CodigoEstatus,
    string Mensaje,
    string? AcuseXmlBase64,
    int Folio,
    TipoComprobante Tipo,
    string Motivo,
    string? UuidSustituto,
    bool RechazoDefinitivo = false,
    bool FalloTransiente = false,
    bool NoSeLlamoAlPac = false);
