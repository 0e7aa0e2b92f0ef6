using Cfdi.Core.Configuracion;
namespace Cfdi.Core.Pac;
public interface IPac
{
    /// <summary>
    /// Returns the stamped XML bytes. This is the charged call: a retry asks for another stamp, so
    /// recovery goes through ConsultarUuidTimbradoAsync and not through here.
    /// </summary>
    Task<byte[]> TimbrarAsync(byte[] xmlSellado, CredencialesPac cred, bool esAmbientePruebas, CancellationToken ct = default);
    /// <summary>
    /// The caller's tenant context stays in force, because cancellation also goes through
    /// ICancelador, which takes no tenant.
    /// </summary>
    Task<ResultadoCancelacion> CancelarAsync(SolicitudCancelacion sol, CredencialesPac cred, CancellationToken ct = default);
    /// <summary>
    /// Fetches an already stamped CFDI by UUID and issuing RFC, without stamping again.
    /// </summary>
    Task<byte[]> ObtenerCfdiPorUuidAsync(string uuid, string rfcEmisor, CredencialesPac cred, CancellationToken ct = default);
    /// <summary>
    /// Consulta positiva read-only: pregunta al PAC si un pre-timbre (XML sellado, con
    /// <c>NoCertificado</c> al sellante) ya esta timbrado y, si lo esta, regresa su UUID
    /// (TFD ya asignado por el PAC). Es un lookup, no un timbrado. Lanza <see cref="Cfdi.Core.Resultados.ErrorPacRecuperableException"/>
    /// si el PAC es indisponible (transporte/5xx/timeout/429); la rama que lo invoca lo difiere
    /// y la recovery lo retoma.
    /// </summary>
    Task<string> ConsultarUuidTimbradoAsync(byte[] xmlSellado, CredencialesPac cred, bool esAmbientePruebas, CancellationToken ct = default);
}
/// <summary>
/// Chooses between demo and production from the company setting and the requested ambiente.
/// </summary>
public interface IResolutorAmbientePac
{
    /// <summary>True si, dada la configuración de la empresa y el ambiente solicitado, se debe usar el demo.</summary>
    bool EsAmbientePruebas(bool empresaEnProduccion, AmbientePacSolicitado solicitado);
}
