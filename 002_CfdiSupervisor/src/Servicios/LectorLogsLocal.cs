using Cfdi.Supervisor.Modelo;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cfdi.Supervisor.Servicios;

/// <summary>Lee el log LOCAL del Worker (Serilog con su sink de archivo rodante): localiza el
/// archivo más reciente del directorio de logs y regresa sus últimas N líneas.
/// Todo el riesgo de IO se absorbe aquí y se reporta en la propiedad Error en vez de lanzar hacia la UI.</summary>
public sealed class LectorLogsLocal : ILectorLogsLocal
{
    private const string PatronArchivo = "cfdi-supervisor-*.log";
    private const string MensajeSinLogs = "Sin logs locales aún";

    private readonly string _directorioLogs;

    public LectorLogsLocal() : this(RutaLogsResolver.ResolverDesdeEnvironment())
    {
    }

    // Inyección explícita de carpeta: permite apuntar a otra carpeta sin depender de variables de entorno.
    internal LectorLogsLocal(string directorioLogs)
    {
        _directorioLogs = directorioLogs;
    }

    public Task<ResultadoLogs> LeerAsync(int maxLineas, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(_directorioLogs))
            {
                // A missing folder and a folder with no matching file report the same message.
                return Task.FromResult(new ResultadoLogs(null, Array.Empty<string>(), MensajeSinLogs));
            }

            // Rolling files match the pattern, and the newest is chosen by last write time, not by
            // name.
            string? archivo = Directory.GetFiles(_directorioLogs, PatronArchivo)
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .FirstOrDefault();

            if (archivo is null)
            {
                return Task.FromResult(new ResultadoLogs(null, Array.Empty<string>(), MensajeSinLogs));
            }

            // Ruta sincrónica a conciencia (local, rápida); se envuelve en Task y el riesgo de IO
            // queda absorbido aquí, nunca lanza hacia el formulario.
            using FileStream fs = new(archivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader sr = new(fs);

            string todo = sr.ReadToEnd();
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, and blank lines are
            // dropped before counting.
            string[] lineas = todo.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Zero or negative maxLineas still yields one line, so a non-empty log always shows
            // its latest entry.
            int tope = Math.Max(1, maxLineas);
            // With 500 lines and tope 200 this keeps lines 301 to 500; a shorter file is returned
            // whole.
            string[] tail = lineas.Length <= tope ? lineas : lineas[^tope..];

            return Task.FromResult(new ResultadoLogs(Path.GetFileName(archivo), tail, null));
        }
        catch (Exception ex)
        {
            // Any IO failure comes back as a message with no file and no lines.
            return Task.FromResult(new ResultadoLogs(null, Array.Empty<string>(), "No se pudo leer el log local: " + ex.Message));
        }
    }
}
