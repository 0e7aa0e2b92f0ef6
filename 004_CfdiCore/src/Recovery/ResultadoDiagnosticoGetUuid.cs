namespace Cfdi.Core.Recovery;

/// <summary>El interrogatorio al PAC sobre el CFDI perdido.</summary>
public sealed record ResultadoDiagnosticoGetUuid(EstadoDiagnosticoGetUuid Estado,
  string? Uuid = null, string? Detalle = null, int BytesPreTimbre = 0, bool EsAmbientePruebas = false);
