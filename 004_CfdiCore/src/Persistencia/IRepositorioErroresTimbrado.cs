/*
 * Searches stamping-error summaries that match a filter set and returns them as a read-only list.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioErroresTimbrado
{
    Task<IReadOnlyList<ErrorTimbradoResumenDto>> BuscarAsync(FiltrosErroresTimbrado filtros, CancellationToken ct = default);
}
