/*
 * Reads and writes generic documents by folio: it loads the DTO, stores the stamped XML with its
 * optional original chain, and looks up UUIDs by value or by folio.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioDocumento
{
    Task<DocumentoDto?> ObtenerAsync(int folio, CancellationToken ct = default);
    Task GuardarTimbradoAsync(byte[] xmlTimbrado, int folio, string? cadenaOriginal, CancellationToken ct = default);
    Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default);
    Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default);
    /// <summary>
    /// Fetches the cancellation data for a folio, and a separate check tells whether the folio is a
    /// payment receipt.
    /// </summary>
    Task<DatosCfdiCancelable?> ObtenerDatosCancelacionPorFolioAsync(int folio, CancellationToken ct = default);
    Task<bool> EsReciboDePagoAsync(int folio, CancellationToken ct = default);
}
