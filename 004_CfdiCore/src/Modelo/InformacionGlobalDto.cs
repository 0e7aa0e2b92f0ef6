namespace Cfdi.Core.Modelo;

/// <summary>
/// Datos de información global de un CFDI: periodicidad, meses y año.
/// </summary>
public sealed record InformacionGlobalDto(string Periodicidad, string Meses, int Año);
