/*
 * Internal contract of two cancellable async calls; the first returns a string that may be null.
 */
namespace Cfdi.Supervisor.Servicios;

internal interface IActualizadorSupervisor
{
    Task<string?> BuscarActualizacionAsync(CancellationToken ct = default);
    Task AplicarYReiniciarAsync(CancellationToken ct = default);
}
