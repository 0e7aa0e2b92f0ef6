using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Reintenta la cancelación de un folio, reusando el motor canónico <see cref="ICancelador"/>.
/// A diferencia de <see cref="IConfirmadorCancelacion"/> NO captura acuse.
/// </summary>
public interface IResolicitanteCancelacion
{
    /// <summary>
    /// Reintenta la cancelación SAT de un folio. NO cierra el seguimiento ni consagra acuse.
    /// </summary>
    /// <param name="tipo">Tipo del comprobante.</param>
    /// <param name="folio">Folio absoluto.</param>
    /// <param name="usuario">Clave numérica del usuario.</param>
    /// <param name="motivo">Motivo de cancelación.</param>
    /// <param name="uuidSustituto">Folio fiscal que sustituye al CFDI; solo aplica cuando el motivo es 01.</param>
    /// <param name="cortarSiHayTramiteVivo">Indica si se corta cuando ya hay un trámite no-terminal.</param>
    Task<ResultadoResolicitud> ResolicitarAsync(TipoComprobante tipo, int folio, int usuario, string motivo,
        string? uuidSustituto, CancellationToken ct = default, bool cortarSiHayTramiteVivo = false);
}
