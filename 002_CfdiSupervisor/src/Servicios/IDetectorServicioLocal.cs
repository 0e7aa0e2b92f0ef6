/*
 * Public contract with a single async check that returns a boolean and requires a cancellation
 * token.
 */
namespace Cfdi.Supervisor.Servicios;

public interface IDetectorServicioLocal
{
    Task<bool> EstaActivoAsync(CancellationToken ct);
}
