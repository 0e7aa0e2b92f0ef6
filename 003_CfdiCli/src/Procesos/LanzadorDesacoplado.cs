using System.Diagnostics;

namespace Cfdi.Cli.Procesos;

/// <summary>
/// Lanza un proceso hijo desacoplado (sin esperar a que termine ni heredar la consola) y deja
/// constancia: una línea en stderr y un archivo de aviso en la carpeta indicada.
/// </summary>
public static class LanzadorDesacoplado
{
    /// <summary>El pid y lo que tardó en arrancar, o null si no se pudo lanzar.</summary>
    public static ResultadoLanzamiento? LanzarYAvisar(LanzamientoHijo lanzamiento, TextWriter err, string directorioAvisos)
    {
        ArgumentNullException.ThrowIfNull(lanzamiento);
        ArgumentNullException.ThrowIfNull(err);

        var reloj = Stopwatch.StartNew();
        string aviso;
        ResultadoLanzamiento? resultado = null;
        try
        {
            using var hijo = Process.Start(new ProcessStartInfo(lanzamiento.Exe, lanzamiento.Argumentos)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            }) ?? throw new InvalidOperationException("El sistema no devolvió el proceso.");
            resultado = new ResultadoLanzamiento(hijo.Id, reloj.Elapsed);
            aviso = $"{DateTimeOffset.Now:O} lanzado pid {hijo.Id}: {lanzamiento.Exe} {lanzamiento.Argumentos}";
            err.WriteLine($"[update] comprobando actualizaciones en segundo plano (pid {hijo.Id}).");
        }
        catch (Exception ex)
        {
            aviso = $"{DateTimeOffset.Now:O} no se pudo lanzar {lanzamiento.Exe} {lanzamiento.Argumentos}: {ex.Message}";
            err.WriteLine($"[update] no se pudo lanzar la comprobación en segundo plano: {ex.Message}");
        }

        try
        {
            Directory.CreateDirectory(directorioAvisos);
            File.WriteAllText(Path.Combine(directorioAvisos, $"aviso-{lanzamiento.Argumentos}-{DateTime.Now:yyyyMMdd-HHmmss}.txt"), aviso + Environment.NewLine);
        }
        catch (IOException)
        {
            // El aviso en archivo es best-effort; la línea de stderr ya quedó.
        }
        return resultado;
    }
}
