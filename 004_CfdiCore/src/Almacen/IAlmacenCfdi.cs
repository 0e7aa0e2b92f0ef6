using Cfdi.Core.Modelo;

namespace Cfdi.Core.Almacen;

/// <summary>
/// Almacén en disco de los CFDI: el XML timbrado por emisor y UUID, y el pre-timbre sellado
/// que se envió al PAC, por emisor, tipo y folio.
/// </summary>
public interface IAlmacenCfdi
{
    /// <summary>Ruta donde queda (o quedará) el XML timbrado.</summary>
    string ResolverRutaTimbrado(string rfc, string uuid, DateTime fecha);

    Task GuardarTimbradoAsync(byte[] xml, string rfcEmisor, string uuid, DateTime fecha, CancellationToken ct);

    Task GuardarPreTimbreAsync(byte[] xml, string rfcEmisor, TipoComprobante tipo, int folio, CancellationToken ct);

    /// <summary>El pre-timbre guardado para el folio, o <c>null</c> si no hay.</summary>
    Task<byte[]?> LeerPreTimbreAsync(string rfcEmisor, TipoComprobante tipo, int folio, CancellationToken ct);
}
