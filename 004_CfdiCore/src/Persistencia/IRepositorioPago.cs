/*
 * Payment repository keyed by folio: it loads a nullable PagoDto, saves the stamped XML with an
 * optional original chain, checks whether a UUID exists and reads a folio's UUID.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioPago
{
    Task<PagoDto?> ObtenerAsync(int folio, CancellationToken ct = default);
    Task GuardarTimbradoAsync(byte[] xmlTimbrado, int folio, string? cadenaOriginal, CancellationToken ct = default);
    Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default);
    Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default);
}
