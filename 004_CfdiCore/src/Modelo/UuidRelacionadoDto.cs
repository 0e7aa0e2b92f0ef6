namespace Cfdi.Core.Modelo;

/// <summary>Un UUID CFDI relacionado + su tipo de relaci?n (cat?logo cfdiRelacionados SAT).</summary>
public sealed record UuidRelacionadoDto(string Uuid, string TipoRelacion);
