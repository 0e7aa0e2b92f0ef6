namespace Cfdi.Core.Telemetria;

/// <summary>Latido de lectura del middleware hacia vigilancia.</summary>
public sealed record Heartbeat(
    string Cliente,
    string Version,
    string Commit,
    string Salud,
    int TimbradosUltimaHora,
    int PendientesRecovery,
    string UltimoTimbradoOk,
    IReadOnlyList<CsdPorVencer> CsdPorVencer);

/// <summary>CSD por vencer y los días que le restan.</summary>
public sealed record CsdPorVencer(string Rfc, int DiasRestantes);
