namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Ejecuta el verbo <c>cfdi update</c> sin parsear flags: la lógica de chequeo/descarga/aplicación
/// vive en <see cref="IActualizadorVelopack"/>; este manejador sólo presenta el resultado por los
/// streams recibidos y NUNCA falla el proceso: toda rama —sin novedad, diferido, aplicado o un
/// fallo filtrado— sale con código 0. El informe legible va a <c>stderr</c>; cuando se aplicó una
/// versión, ésta se escribe además en <c>stdout</c> en una línea.
/// </summary>
public static class ManejadorUpdate
{
    /// <summary>Verbo exacto que <see cref="EsVerbo"/> detecta como primer argumento.</summary>
    public const string Verbo = "update";

    /// <summary>
    /// Indica si <paramref name="args"/> colocó el verbo <c>update</c> en la primera posición.
    /// </summary>
    /// <param name="args">Argumentos recibidos por el proceso.</param>
    /// <returns><see langword="true"/> si el primer argumento es exactamente <c>update</c>.</returns>
    public static bool EsVerbo(string[] args)
    {
        return args.Length > 0 && args[0] == Verbo;
    }

    /// <summary>
    /// Ejecuta la ronda e informa: en <c>stderr</c> la rama tomada —«sin novedad», «descargada» o
    /// «aplicada»— con la versión y el motivo cuando apliquen; si se aplicó, la versión aplicada va
    /// en <c>stdout</c> como una línea plana. Un fallo que se filtre del actualizador se imprime en
    /// <c>stderr</c> y el resultado sigue siendo <c>0</c>.
    /// </summary>
    /// <param name="args">Argumentos que dispatcharon el verbo.</param>
    /// <param name="salida">Recibe la versión aplicada.</param>
    /// <param name="error">Porta el informe legible de la ronda.</param>
    /// <param name="actualizador">Sustituto inyectable para tests; por defecto el adaptador Velopack.</param>
    /// <returns>Código de salida <c>0</c> en toda rama.</returns>
    public static async Task<int> EjecutarAsync(
        string[] args,
        TextWriter salida,
        TextWriter error,
        IActualizadorVelopack? actualizador = null)
    {
        // Without an injected substitute, the real Velopack adapter is built here, so tests must
        // always pass their own to avoid touching the installation.
        actualizador ??= new ActualizadorVelopack(null);

        // Every failure from the updater is caught below, which is what keeps the verb at exit
        // code 0 in all branches; the calling system must not read this code as proof an update
        // happened.
        try
        {
            // ConfigureAwait(false) on every await keeps the handler independent of any
            // synchronization context the host may install.
            InformeUpdate informe = await actualizador.ActualizarAsync().ConfigureAwait(false);
            // A result value outside the three known branches writes nothing and still returns 0.
            switch (informe.Resultado)
            {
                case ResultadoUpdate.SinNovedad:
                    await error
                        .WriteLineAsync("[update] sin novedad; ya está en la última versión.")
                        .ConfigureAwait(false);
                    break;
                case ResultadoUpdate.Diferido:
                    // Version and Motivo may be null here; interpolation prints them as empty text
                    // rather than failing.
                    await error
                        .WriteLineAsync(
                            $"[update] versión {informe.Version} descargada pero NO aplicada " +
                            $"({informe.Motivo}); se aplicará en la ventana siguiente.")
                        .ConfigureAwait(false);
                    break;
                case ResultadoUpdate.Aplicado:
                    await error
                        .WriteLineAsync(
                            "[update] descargada y aplicada la versión " + informe.Version +
                            "; activa en el próximo arranque.")
                        .ConfigureAwait(false);
                    // Only a non-null version reaches stdout, so a caller reading stdout gets
                    // either one version line or nothing.
                    if (informe.Version is not null)
                    {
                        await salida
                            .WriteLineAsync(informe.Version)
                            .ConfigureAwait(false);
                    }

                    break;
            }
        }
        catch (Exception ex)
        {
            await error
                .WriteLineAsync("[update] fallo no bloqueante: " + ex.Message)
                .ConfigureAwait(false);
        }

        // Deliberately the only return: success, deferral and swallowed failures are
        // indistinguishable by exit code.
        return 0;
    }
}
