namespace Cfdi.Core.Modelo;

/// <summary>
/// Impuesto de un concepto del comprobante.
/// </summary>
public sealed record ImpuestoDto(
    string Clave,
    string TipoFactor,
    decimal? TasaOCuota,
    decimal Base,
    decimal Importe);
