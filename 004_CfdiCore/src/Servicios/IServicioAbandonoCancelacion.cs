using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Abandona el seguimiento de cancelación sin cancelar la factura.
/// </summary>
public interface IServicioAbandonoCancelacion
{
    /// <summary>
    /// Guarda <paramref name="nota"/> y abandona el seguimiento.
    /// </summary>
    Task<ResultadoAbandono> AbandonarAsync(
        TipoComprobante tipo, int folio, int usuario, string nota, CancellationToken ct = default);
}
