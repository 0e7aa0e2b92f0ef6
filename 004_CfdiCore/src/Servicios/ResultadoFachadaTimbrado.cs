using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Resultado de hacer efectivo el timbrado inicial por la fachada común. Solo si Estado=Exito el
/// llamador puede registrar en DocumentoEmitido; las validaciones XSD viajan en
/// ErroresValidacion.
/// </summary>
public sealed record ResultadoFachadaTimbrado(
    EstadoTimbrado Estado,
    string? Uuid,
    string MensajeError,
    string? XmlTimbradoBase64,
    string? CodigoErrorPac,
    IReadOnlyList<string> ErroresValidacion,
    int Folio,
    TipoComprobante Tipo);
