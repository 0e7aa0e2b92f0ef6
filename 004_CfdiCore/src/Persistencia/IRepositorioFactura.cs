using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioFactura
{
    /// <summary>
    /// Null when the invoice does not exist.
    /// </summary>
    Task<FacturaDto?> ObtenerAsync(int folio, CancellationToken ct = default);
    /// <summary>
    /// Guarda el XML timbrado y la cadena original de la factura.
    /// </summary>
    Task GuardarTimbradoAsync(byte[] xmlTimbrado, int folio, string? cadenaOriginal, CancellationToken ct = default);
    /// <summary>
    /// Used to detect a UUID already stored before saving it again.
    /// </summary>
    Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default);
    /// <summary>
    /// Reverse lookup from a UUID to the invoice; null when absent.
    /// </summary>
    Task<FacturaDto?> BuscarPorUuidAsync(string uuid, CancellationToken ct = default);
    Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default);
    /// <summary>
    /// Lectura del CFDI timbrado de una factura para la cancelación. Null si la factura no
    /// existe o no está timbrada.
    /// </summary>
    Task<DatosCfdiCancelable?> ObtenerDatosCancelacionPorFolioAsync(int folio, CancellationToken ct = default);
}
