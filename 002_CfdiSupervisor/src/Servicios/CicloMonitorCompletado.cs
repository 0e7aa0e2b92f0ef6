using Cfdi.Core.Servicios;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Evento del monitor periódico: una pasada sobre el universo termina y publica su resultado.
/// </summary>
/// <param name="Momento">En el que terminó el ciclo.</param>
/// <param name="Resultados">Los que se monitorean con su estado SAT.</param>
/// <param name="Seguimiento">Distribución de estados del ciclo (<see cref="ResumenCicloSeguimiento" />), o <see langword="null"/>.</param>
public sealed record CicloMonitorCompletado(
    DateTime Momento,
    IReadOnlyList<ResultadoVerificacionCancelacion> Resultados,
    ResumenCicloSeguimiento? Seguimiento = null);
