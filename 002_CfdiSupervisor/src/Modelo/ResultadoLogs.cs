namespace Cfdi.Supervisor.Modelo;

/// <summary>
/// Resultado del rescate de un archivo de log: su nombre, sus líneas y, si lo hubo, el error.
/// </summary>
public sealed record ResultadoLogs(
    string NombreArchivo,
    IReadOnlyList<string> Lineas,
    string Error);
