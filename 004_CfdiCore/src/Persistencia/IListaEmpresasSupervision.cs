/*
 * Lists the companies under supervision asynchronously and returns them as a read-only list.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IListaEmpresasSupervision
{
    Task<IReadOnlyList<EmpresaSupervision>> ListarAsync(CancellationToken ct = default);
}
