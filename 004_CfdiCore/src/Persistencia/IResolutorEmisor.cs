/*
 * Resolves an emitter key string for a type and folio, and may return null.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IResolutorEmisor
{
    Task<string?> ResolverClaveAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
}
