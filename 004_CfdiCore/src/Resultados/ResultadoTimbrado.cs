/*
 * Builds the outcome of the stamping pipeline through one static factory per case, each setting
 * the Estado and filling only the fields that case uses, leaving the rest null. Only the
 * successful and storage-failure results carry both a UUID and stamped XML. YaTimbrado and
 * Recuperado share the same Estado and differ only in their message, so code that branches on
 * Estado treats them alike.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Resultados;

/// <summary>Resultado del pipeline de timbrado.</summary>
public sealed record ResultadoTimbrado(
    EstadoTimbrado Estado,
    string? Uuid = null,
    byte[]? XmlTimbrado = null,
    ResultadoValidacion? Validacion = null,
    string? MensajeError = null,
    string? CodigoErrorPac = null)
{
    /// <summary>
    /// Only the Exitoso state counts as success, so YaTimbrado and Recuperado results report false
    /// even though they carry a UUID.
    /// </summary>
    public bool EsExitoso => Estado == EstadoTimbrado.Exitoso;

    public static ResultadoTimbrado Exitoso(string uuid, byte[] xml, ResultadoValidacion? validacion = null) =>
        new(EstadoTimbrado.Exitoso, uuid, xml, validacion);

    /// <summary>
    /// Fallas is every non-passing result, warnings included: three failures with one fatal gives
    /// "3 reglas fallaron (fatales: True)."
    /// </summary>
    public static ResultadoTimbrado FalloValidacion(ResultadoValidacion validacion) =>
        new(
            EstadoTimbrado.FalloValidacion,
            Validacion: validacion,
            MensajeError: $"{validacion.Fallas.Count()} reglas fallaron (fatales: {validacion.TieneFatales}).");

    public static ResultadoTimbrado FalloSellado(string mensaje) =>
        new(EstadoTimbrado.FalloSellado, MensajeError: mensaje);

    public static ResultadoTimbrado FalloPac(string codigo, string mensaje) =>
        new(EstadoTimbrado.FalloPac, MensajeError: mensaje, CodigoErrorPac: codigo);

    /// <summary>
    /// Unlike the other failures, this keeps the UUID and stamped XML, so a storage failure still
    /// hands back the stamped document.
    /// </summary>
    public static ResultadoTimbrado FalloPersistencia(string uuid, byte[] xml, string mensaje) =>
        new(EstadoTimbrado.FalloPersistencia, uuid, xml, MensajeError: mensaje);

    public static ResultadoTimbrado ErrorInterno(string mensaje) =>
        new(EstadoTimbrado.ErrorInterno, MensajeError: mensaje);

    /// <summary>
    /// The folio already has a CFDI; it is not stamped again.
    /// </summary>
    public static ResultadoTimbrado YaTimbrado(string uuid) =>
        new(
            EstadoTimbrado.YaTimbrado,
            uuid,
            MensajeError: $"El folio ya tiene CFDI (UUID {uuid}); no se re-timbra.");

    /// <summary>
    /// The folio already had a CFDI whose XML was missing locally; it was recovered
    /// from the PAC and stored without stamping again.
    /// </summary>
    public static ResultadoTimbrado Recuperado(string uuid) =>
        new(
            EstadoTimbrado.YaTimbrado,
            uuid,
            MensajeError: $"El folio ya tenía CFDI (UUID {uuid}) y le faltaba el XML en el ERP: se recuperó del PAC y quedó guardado. No se re-timbró.");

    public static ResultadoTimbrado EnProceso(string mensaje) =>
        new(EstadoTimbrado.EnProceso, MensajeError: mensaje);

    public static ResultadoTimbrado RequiereRevision(string mensaje) =>
        new(EstadoTimbrado.RequiereRevision, MensajeError: mensaje);
}
