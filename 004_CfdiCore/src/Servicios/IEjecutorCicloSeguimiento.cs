using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Orquesta los ciclos de seguimiento por BD: el ciclo normal y la barrida retro (pendientes viejos).
/// </summary>
public interface IEjecutorCicloSeguimiento
{
    /// <summary>
    /// Corre el ciclo para la clase indicada recorriendo cada BD de una empresa facturable.
    /// Un error en una BD se registra y el barrido continúa.
    /// </summary>
    /// <param name="clase">Ciclo (fecha CFDI en el rango) o Retro (pendientes viejos).</param>
    /// <param name="rfcEmisor">RFC emisor.</param>
    /// <param name="desde">Inicio del rango de fechas.</param>
    /// <param name="hasta">Fin exclusivo del rango de fechas.</param>
    /// <param name="forzar">Fuerza el ciclo aunque uno de la misma clase aparezca en curso o reciente.</param>
    /// <param name="tipos">Filtra el ciclo NORMAL a estos tipos CFDI; null/vacío = todos los tipos.</param>
    Task<ResultadoEjecucionCiclo> EjecutarAsync(ClaseCicloSeguimiento clase, string rfcEmisor,
        DateTime desde, DateTime hasta, bool forzar, IReadOnlyCollection<TipoComprobante>? tipos = null, CancellationToken ct = default);
}
