namespace Cfdi.Core.Recovery;

/// <summary>
/// El desenlace de la reconciliación de UN CFDI puntual: la rama que tomó, el UUID si lo hay
/// y el motivo.
/// </summary>
public sealed record ResultadoReconciliacionFolio(DesenlaceReconciliacionFolio Desenlace,
  string? Uuid = null, string? Motivo = null);
