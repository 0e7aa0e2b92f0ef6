/*
 * Same signature as ILectorLogsLocal but declared as a separate type, so the two remain distinct
 * contracts.
 */
using Cfdi.Supervisor.Modelo;

namespace Cfdi.Supervisor.Servicios;

public interface ILectorLogsRemoto
{
    Task<ResultadoLogs> LeerAsync(int maxLineas, CancellationToken ct);
}
