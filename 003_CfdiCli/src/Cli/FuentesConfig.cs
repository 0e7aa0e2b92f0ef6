using Cfdi.Core.Arranque;
using Microsoft.Extensions.Configuration;

namespace Cfdi.Cli.Cli;

/// <summary>
/// Compone las fuentes de configuración del CLI: appsettings, archivo de arranque y
/// variables de entorno con prefijo <c>CFDI_</c> (en ese orden de precedencia creciente).
/// </summary>
public static class FuentesConfig
{
    public static void Agregar(IConfigurationBuilder cfg, string rutaAppSettings, string? rutaArranque = null)
    {
        // Order of Add calls sets precedence: later sources override earlier ones, so CFDI_
        // environment variables win over both files.
        cfg.AddJsonFile(rutaAppSettings, optional: true, reloadOnChange: false);

        // The bootstrap path comes from the argument, then the environment variable, then
        // appsettings itself; the first non-null wins.
        rutaArranque ??= Environment.GetEnvironmentVariable("CFDI_BaseDatos__RutaArranque");
        rutaArranque ??= LeerRutaArranqueDelArchivo(rutaAppSettings);

        try
        {
            // LeerComoConfig may return null, in which case no bootstrap values are layered.
            var valores = FuenteConfigArranque.LeerComoConfig(rutaArranque);
            if (valores is not null)
            {
                cfg.AddInMemoryCollection(valores);
            }
        }
        catch (ConfigArranqueInvalidaException) when (HayConexionEnEnv())
        {
            // Con la cadena de conexión en variables de entorno, un archivo de arranque
            // inválido no impide arrancar.
        }

        cfg.AddEnvironmentVariables("CFDI_");
    }

    private static string? LeerRutaArranqueDelArchivo(string rutaAppSettings)
    {
        try
        {
            // A separate throwaway build reads only appsettings, since the main builder cannot be
            // built before its sources are complete.
            var ruta = new ConfigurationBuilder()
                .AddJsonFile(rutaAppSettings, optional: true, reloadOnChange: false)
                .Build()["BaseDatos:RutaArranque"];
            return string.IsNullOrWhiteSpace(ruta) ? null : ruta;
        }
        catch
        {
            return null;
        }
    }

    private static bool HayConexionEnEnv()
    {
        try
        {
            var builder = new ConfigurationBuilder();
            builder.AddEnvironmentVariables("CFDI_");
            // Key "BaseDatos:CadenaConexion" maps to the variable CFDI_BaseDatos__CadenaConexion
            // once the prefix is stripped.
            return !string.IsNullOrWhiteSpace(builder.Build()["BaseDatos:CadenaConexion"]);
        }
        catch
        {
            return false;
        }
    }
}
