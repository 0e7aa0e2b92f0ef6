/*
 * Searches CFDI summaries by filters and fetches cancellation summaries for a set of folios of one
 * emitter and one type.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioSupervisionCfdi
{
    Task<IReadOnlyList<CfdiResumenDto>> BuscarAsync(FiltrosSupervision filtros, CancellationToken ct = default);
    Task<IReadOnlyList<CfdiResumenCancelacionDto>> ObtenerPorFoliosAsync(string rfcEmisor, TipoComprobante tipo,
        IReadOnlyCollection<int> folios, CancellationToken ct = default);
}
