namespace Cfdi.Core.Modelo;

/// <summary>
/// Parámetros de búsqueda para filtrar comprobantes en la bandeja de supervisión.
/// </summary>
public sealed record FiltrosSupervision(
    string Rfc,
    IReadOnlyList<TipoComprobante> Tipos,
    DateOnly FechaDesde,
    DateOnly FechaHasta,
    EstadoFiltro Estado,
    bool MostrarCanceladas = false);
