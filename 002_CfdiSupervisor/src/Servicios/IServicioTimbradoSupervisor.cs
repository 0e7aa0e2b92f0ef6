/*
 * Batch stamping contract that takes targets, a flag to force sandbox, an optional progress sink
 * and a token, and returns a list of results.
 */
namespace Cfdi.Supervisor.Servicios;

public interface IServicioTimbradoSupervisor
{
    /// <summary>
    /// progreso is nullable, so callers may pass null when they want no progress reports.
    /// </summary>
    Task<IReadOnlyList<ResultadoTimbradoLote>> TimbrarLoteAsync(
        IReadOnlyList<ObjetivoTimbrado> objetivos,
        bool forzarSandbox,
        IProgress<ProgresoTimbradoLote>? progreso,
        CancellationToken ct);
}
