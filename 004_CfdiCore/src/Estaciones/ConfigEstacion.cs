using System.Text.Json;

namespace Cfdi.Core.Estaciones;

/// <summary>
/// Configuraci?n de una estaci?n de timbrado. Serializaci?n en JSON
/// (sin l?gica de DB aqu?).
/// </summary>
public static class ConfigEstacion
{
    /// <summary>
    /// JSON keys come from the parameter names, so renaming either parameter changes the written
    /// keys. Output is a single line.
    /// </summary>
    public static string SerializarJson(string urlServicio, string apiKey) =>
        JsonSerializer.Serialize(
            new { urlServicio, apiKey },
            new JsonSerializerOptions { WriteIndented = false });
}
