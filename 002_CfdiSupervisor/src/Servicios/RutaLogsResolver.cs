namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Resuelve la carpeta de logs del supervisor a partir de la variable de entorno del usuario
/// <c>CFDI_LOGS_DIR</c>, con fallback a <c>%ProgramData%\CFDI\logs</c>.
/// </summary>
/// <remarks>
/// <para>Función pura sobre un lector inyectable: los tests cubren la precedencia y los fallbacks
/// sin tocar el entorno real de la máquina.</para>
/// </remarks>
internal static class RutaLogsResolver
{
    /// <summary>Default cuando la var <c>CFDI_LOGS_DIR</c> está vacía o ausente.</summary>
    private const string RutaPorDefecto = @"%ProgramData%\CFDI\logs";

    /// <summary>
    /// Resuelve la carpeta de logs leyendo la env var vía el delegado dado y expande placeholders
    /// (<c>%USERPROFILE%</c>, <c>%APPDATA%</c>, <c>%TEMP%</c>, ...) antes de devolver.
    /// </summary>
    /// <param name="lectorEnvVar">
    /// Delegado que devuelve el valor crudo de la variable de entorno (sin expandir) o
    /// <c>null/vacío</c> si no está definida.
    /// </param>
    /// <returns>Ruta expandida de la carpeta de logs.</returns>
    public static string Resolver(Func<string?> lectorEnvVar)
    {
        var raw = lectorEnvVar();
        // A whitespace-only value counts as absent. Any other value is used exactly as read,
        // without trimming.
        var dir = string.IsNullOrWhiteSpace(raw) ? RutaPorDefecto : raw;
        // Expansion applies to both the default and the custom value. Variables that are not
        // defined are left in the text unchanged, and a relative path is returned as given.
        return Environment.ExpandEnvironmentVariables(dir);
    }

    /// <summary>
    /// Resuelve la carpeta de logs leyendo la var de usuario <c>CFDI_LOGS_DIR</c> — el
    /// caller de producción. Cada lectura es deliberada (cero caché).
    /// </summary>
    public static string ResolverDesdeEnvironment() =>
        Resolver(() => Environment.GetEnvironmentVariable("CFDI_LOGS_DIR", EnvironmentVariableTarget.User));
}
