namespace Cfdi.Core.Telemetria;
/// <summary>
/// Fuente de la foto de flota.
/// </summary>
public interface IProveedorEstadoFlota
{
    /// <summary>No debe lanzar: ante fallo de consulta debe regresar una foto vacía
    /// refrescada ahora ("sin actividad conocida"), para que la pantalla siempre renderice.</summary>
    Task<Heartbeat> ConstruirHeartbeatAsync(CancellationToken ct = default);
}
