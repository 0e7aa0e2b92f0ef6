/*
 * Contract for a monitor with start and stop calls, an on-demand check, an active flag, a nullable
 * last-check time and a cycle-completed event; Iniciar takes an RFC, a date range and a set of
 * comprobante types.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

public interface IMonitorCancelacionesEnProceso
{
    bool Activo { get; }
    DateTime? UltimaVerificacion { get; }
    event EventHandler<CicloMonitorCompletado>? CicloCompletado;
    void Iniciar(
        string rfcEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos);
    void Detener();
    Task VerificarAhoraAsync(CancellationToken ct = default);
}
