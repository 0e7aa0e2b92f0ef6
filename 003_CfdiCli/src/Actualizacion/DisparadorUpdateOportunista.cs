using Cfdi.Cli.Logging;
using Cfdi.Cli.Procesos;

namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Lanza en segundo plano el comando oculto <c>update</c> como mucho una vez por umbral,
/// según la marca de tiempo de la última comprobación, sin bloquear la invocación en curso.
/// Los verbos administrativos quedan excluidos.
/// </summary>
public sealed class DisparadorUpdateOportunista
{
    private static readonly string[] VerbosExcluidos =
        { "update", "empaquetar-instalador", "gen-claves-update", "firmar-release", "verificar" };

    private readonly string _rutaTimestamp;
    private readonly TimeSpan _umbral;
    private readonly Func<DateTimeOffset> _ahora;
    private readonly Action _spawn;

    public DisparadorUpdateOportunista(
        string rutaTimestamp,
        TimeSpan umbral,
        Func<DateTimeOffset> ahora,
        Action spawn)
    {
        _rutaTimestamp = rutaTimestamp;
        _umbral = umbral;
        _ahora = ahora;
        _spawn = spawn;
    }

    /// <summary>Verbos administrativos que no deben disparar un spawn en background.</summary>
    public static bool EsVerboExcluido(string[] args)
    {
        // Only the first argument is compared, ordinally and case-sensitively.
        return args.Length > 0 && Array.Exists(VerbosExcluidos, v => v == args[0]);
    }

    /// <summary>True si la marca de tiempo no existe o es más antigua que el umbral.</summary>
    private bool EsViejo()
    {
        if (!File.Exists(_rutaTimestamp))
        {
            return true;
        }

        // A timestamp newer than the clock yields a negative difference, so it never counts as
        // stale until the clock passes it.
        var ultimo = File.GetLastWriteTimeUtc(_rutaTimestamp);
        return _ahora().UtcDateTime - ultimo >= _umbral;
    }

    private void TocarTimestamp()
    {
        var dir = Path.GetDirectoryName(_rutaTimestamp);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Only the file's write time is read back; the ISO text is informative.
        File.WriteAllText(_rutaTimestamp, _ahora().UtcDateTime.ToString("O"));
    }

    /// <summary>True si se lanzó el spawn y se actualizó la marca de tiempo. El spawn lo
    /// inyecta el llamador; no fuerza exit code ni bloquea.</summary>
    public bool DispararSiCorresponde(string[] args)
    {
        if (EsVerboExcluido(args))
        {
            return false;
        }

        if (!EsViejo())
        {
            return false;
        }

        // The spawn runs before the timestamp is written; if the spawn throws, the mark stays old
        // and the next run retries.
        _spawn();
        TocarTimestamp();
        return true;
    }

    /// <summary>Dispara con la marca de tiempo en LocalApplicationData y un umbral de 12 horas;
    /// cualquier fallo se ignora.</summary>
    public static void EjecutarConDefaults(string[] args)
    {
        try
        {
            var rutaTimestamp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cfdi",
                "last-update-check");

            var disparador = new DisparadorUpdateOportunista(
                rutaTimestamp: rutaTimestamp,
                umbral: TimeSpan.FromHours(12),
                ahora: () => DateTimeOffset.UtcNow,
                spawn: SpawnDesacoplado);

            disparador.DispararSiCorresponde(args);
        }
        catch
        {
            // El spawn en segundo plano es best-effort: un fallo no afecta al comando en curso.
        }
    }

    private static void SpawnDesacoplado()
    {
        // ProcessPath can be null or empty, in which case no child is launched and nothing is
        // reported.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return;
        }

        LanzadorDesacoplado.LanzarYAvisar(
            InicioUpdate(exe),
            Console.Error,
            LoggingArchivoCli.DirectorioParaAvisos());
    }

    /// <summary>Lanzamiento del propio ejecutable <paramref name="exe"/> con el verbo oculto
    /// <c>update</c>.</summary>
    public static LanzamientoHijo InicioUpdate(string exe)
    {
        return new LanzamientoHijo(exe, "update");
    }
}
