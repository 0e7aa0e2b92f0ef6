namespace Cfdi.Core.Modelo;

/// <summary>Filtro de estado de la supervisión: todos los comprobantes o solo los pendientes.</summary>
public enum EstadoFiltro
{
    Todos,
    Pendientes,
}
