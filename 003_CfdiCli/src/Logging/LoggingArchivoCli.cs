using Microsoft.Extensions.Hosting;
using Serilog;

namespace Cfdi.Cli.Logging;

/// <summary>
/// Bitácora en archivo del CLI: Serilog con un archivo por día (<c>cfdi-AAAAMMDD.log</c>) en la
/// carpeta de logs de la estación (<c>%CFDI_LOGS_DIR%</c> o <c>%ProgramData%\CFDI\logs</c>), la
/// misma donde se dejan los avisos de los procesos lanzados en segundo plano.
/// </summary>
public static class LoggingArchivoCli
{
    /// <summary>Conserva una semana de archivos diarios.</summary>
    private const int ArchivosRetenidos = 7;

    public static IHostBuilder Configurar(IHostBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder.UseSerilog((_, configuracion) => configuracion
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(DirectorioParaAvisos(), "cfdi-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: ArchivosRetenidos,
                shared: true));
    }

    /// <summary>Carpeta de logs de la estación; se crea si no existe.</summary>
    public static string DirectorioParaAvisos()
    {
        var dir = Environment.GetEnvironmentVariable("CFDI_LOGS_DIR");
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CFDI", "logs");
        }
        Directory.CreateDirectory(dir);
        return dir;
    }
}
