/*
 * Queries the SAT state of a CFDI from its emitter, receiver, total and UUID.
 */
namespace Cfdi.Core.Sat;
public interface IConsultaEstadoSat
{
    Task<EstadoSatCfdi> ConsultarAsync(string rfcEmisor, string rfcReceptor, decimal total, string uuid, CancellationToken ct = default);
}
