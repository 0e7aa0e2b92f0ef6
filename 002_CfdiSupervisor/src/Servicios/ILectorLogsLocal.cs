/*
 * Async contract that takes an int line limit and a required token and returns a ResultadoLogs.
 */
using Cfdi.Supervisor.Modelo;

namespace Cfdi.Supervisor.Servicios;

public interface ILectorLogsLocal
{
    Task<ResultadoLogs> LeerAsync(int maxLineas, CancellationToken ct);
}
