namespace Cfdi.Core.Modelo;

/// <summary>
/// Motivo capturado por el ERP.
/// Contiene el motivo de cancelacion y datos de la NC relacionada.
/// </summary>
public sealed record MotivoCapturadoErp(string MotivoSat, int? FolioRelacionado, string? UuidRelacionado);
