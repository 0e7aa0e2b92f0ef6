namespace Cfdi.Core.Modelo;

/// <summary>
/// Parámetros de búsqueda para filtrar documentos con errores de timbrado.
/// </summary>
public sealed record FiltrosErroresTimbrado(
    int Comercial,
    DateOnly? FechaDesde,
    DateOnly? FechaHasta,
    IReadOnlyList<TipoComprobante> Tipos,
    string TextoClasificacion,
    int? Folio = null);
