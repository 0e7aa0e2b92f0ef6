/*
 * Transfer repository keyed by folio: it loads, saves stamped XML, and checks and reads UUIDs.
 * Unlike IRepositorioPago, it can also find a TrasladoDto by UUID.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioTraslado
{
    Task<TrasladoDto?> ObtenerAsync(int folio, CancellationToken ct = default);
    Task GuardarTimbradoAsync(byte[] xmlTimbrado, int folio, string? cadenaOriginal, CancellationToken ct = default);
    Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default);
    Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default);
    Task<TrasladoDto?> BuscarPorUuidAsync(string uuid, CancellationToken ct = default);
}
