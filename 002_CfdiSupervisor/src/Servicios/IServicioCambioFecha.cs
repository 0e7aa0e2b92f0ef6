/*
 * Batch contract that takes a read-only list of date-change requests and returns a read-only list
 * of results.
 */
namespace Cfdi.Supervisor.Servicios;

public interface IServicioCambioFecha
{
    Task<IReadOnlyList<ResultadoCambioFecha>> CambiarFechasAsync(
        IReadOnlyList<SolicitudCambioFecha> solicitudes,
        CancellationToken ct);
}
