/*
 * Reads the active API keys and records each use of a key by its numeric id.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioApiKeys
{
    Task<IReadOnlyList<ApiKeyDto>> ObtenerActivasAsync(CancellationToken ct = default);
    Task RegistrarUsoAsync(int idApiKey, CancellationToken ct = default);
}
