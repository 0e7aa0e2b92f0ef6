namespace Cfdi.Core.Recovery;

/// <summary>
/// Registro de pendientes de recovery en un directorio plano. Archivos JSON individuales
/// (uno por pendiente) para no compartir escritor.
/// </summary>
public interface IRegistroPendientesRecovery
{
    /// <summary>Escribe el pendiente a un archivo nuevo y devuelve su ruta.</summary>
    Task<string> RegistrarAsync(PendienteRecuperacionDto pendiente, CancellationToken ct = default);

    /// <summary>Lee cada pendiente del directorio de pendientes.</summary>
    IAsyncEnumerable<(string Ruta, PendienteRecuperacionDto Pendiente)> ListarPendientesAsync(CancellationToken ct = default);

    /// <summary>Mueve el archivo al subdirectorio de completados.</summary>
    Task MoverACompletadosAsync(string rutaPendiente, CancellationToken ct = default);
}
