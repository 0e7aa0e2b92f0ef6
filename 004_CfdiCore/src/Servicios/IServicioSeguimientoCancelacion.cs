using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Seguimiento automatizado del estado SAT de cancelación de CFDI cancelados en ERP.
/// Un ciclo lee candidatos (solo lectura ERP), consulta el estado SAT y persiste/actualiza un
/// registro por comprobante.
/// </summary>
public interface IServicioSeguimientoCancelacion
{
    /// <summary>
    /// Corre un ciclo de seguimiento. Usa el
    /// <see cref="Cfdi.Core.Persistencia.IRepositorioSeguimientoCancelacion"/> y el
    /// <see cref="Cfdi.Core.Persistencia.ICandadoCicloCancelacion"/> resueltos por DI.
    /// <paramref name="tipos"/> filtra los tipos de CFDI considerados en el ciclo.
    /// </summary>
    /// <param name="rfcEmisor">RFC emisor; filtra candidatos.</param>
    /// <param name="desde">Inicio del rango de fechas CFDI.</param>
    /// <param name="hasta">Fin exclusivo del rango de fechas CFDI.</param>
    /// <param name="tipos">Filtro de tipo de comprobante.</param>
    Task<ResumenCicloSeguimiento> EjecutarCicloAsync(
        string rfcEmisor, DateTime desde, DateTime hasta, IReadOnlyCollection<TipoComprobante> tipos, CancellationToken ct = default);
    /// <summary>
    /// Same cycle across several issuing RFCs.
    /// </summary>
    Task<ResumenCicloSeguimiento> EjecutarCicloAsync(
        IReadOnlyCollection<string> rfcsEmisor, DateTime desde, DateTime hasta, IReadOnlyCollection<TipoComprobante> tipos, CancellationToken ct = default);
    /// <summary>
    /// Sweeps old pending rows; hasta is exclusive.
    /// </summary>
    Task<ResumenCicloSeguimiento> EjecutarBarridoRetroAsync(
        string rfcEmisor, DateTime desde, DateTime hasta, IReadOnlyCollection<TipoComprobante> tipos, CancellationToken ct = default);
}
