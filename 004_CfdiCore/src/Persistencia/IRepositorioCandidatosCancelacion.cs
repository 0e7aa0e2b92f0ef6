using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioCandidatosCancelacion
{
    /// <summary>
    /// Cancelled in the ERP but not yet recorded. The range is by CFDI date and filtered by tipos.
    /// </summary>
    Task<IReadOnlyList<CandidatoCancelacion>> ListarCanceladosErpSinAsentarAsync(string rfcEmisor,
        DateTime desde, DateTime hasta, IReadOnlyCollection<TipoComprobante> tipos, CancellationToken ct = default);
    /// <summary>
    /// Already recorded within the range, for a recheck against the SAT.
    /// </summary>
    Task<IReadOnlyList<CandidatoCancelacion>> ListarAsentadosAsync(string rfcEmisor,
        DateTime desde, DateTime hasta, IReadOnlyCollection<TipoComprobante> tipos, CancellationToken ct = default);
    /// <summary>
    /// Resuelve UN comprobante a candidato por su folio ABSOLUTO de la tabla, leyendo su RFC
    /// emisor DEL PROPIO DATO (no de un parámetro); no depende de la fecha CFDI. Devuelve null
    /// cuando el folio no existe. Lectura pura.
    /// </summary>
    Task<CandidatoCancelacion> ObtenerPorFolioAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
}
