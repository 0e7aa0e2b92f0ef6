namespace Cfdi.Core.Recovery;

/// <summary>
/// Reintento acotado con backoff para las operaciones de BD del backfill. SOLO transitorios.
/// NO envuelve el timbre al PAC: un reintento pediria OTRO timbre (cargo doble).
/// </summary>
public interface IPoliticaReintentoBd
{
    /// <summary>
    /// Ejecuta <paramref name="operacion"/> reintentando solo ante transitorios de BD,
    /// con backoff exponencial acotado. Las no-transitorias y agotar el presupuesto propagan
    /// la excepción tal cual. <paramref name="contexto"/> etiqueta el reintento en el log.
    /// </summary>
    Task EjecutarConReintentosAsync(
        Func<CancellationToken, Task> operacion,
        string contexto,
        CancellationToken ct = default);
}
