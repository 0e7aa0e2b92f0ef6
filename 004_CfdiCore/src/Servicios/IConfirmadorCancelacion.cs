using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Caso de uso que cierra la cancelación CONFIRMADA del lado de la aplicación.
/// </summary>
public interface IConfirmadorCancelacion
{
    /// <param name="tipo">Tipo del comprobante.</param>
    /// <param name="folio">Folio absoluto.</param>
    /// <param name="usuario">Clave numérica del usuario.</param>
    /// <param name="motivo">Motivo de cancelación.</param>
    Task<ResultadoConfirmacion> ConfirmarAsync(TipoComprobante tipo, int folio, int usuario, string motivo, CancellationToken ct = default);
}
