namespace Cfdi.Cli.Procesos;

/// <summary>
/// Pid and Duracion of a launched child process.
/// </summary>
public sealed record ResultadoLanzamiento(int Pid, TimeSpan Duracion);

/// <summary>

/// Parámetros de lanzamiento de un proceso hijo.

/// </summary>

public sealed record LanzamientoHijo(string Exe, string Argumentos);
