using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Fachada única de timbrado y cancelación CFDI para toda la familia TpComprobante.
/// Cancelar es el mismo <see cref="ICancelador"/> para todos.
/// </summary>
public interface IFachadaTimbrado
{
    // El tenant NO es parámetro: viene del contexto ambiente (IContextoConexionTenant).
    Task<ResultadoFachadaTimbrado> TimbrarAsync(TipoComprobante tipo, int folio, AmbientePacSolicitado ambiente = AmbientePacSolicitado.Auto, RelacionSolicitada? relacion = null, CancellationToken ct = default);
    /// <summary>
    /// Same ICancelador for every tipo; the tenant comes from the ambient context.
    /// </summary>
    Task<ResultadoFachadaCancelacion> CancelarAsync(TipoComprobante tipo, int folio, string? usuario, string motivo, string? uuidSustituto, CancellationToken ct = default);
}
