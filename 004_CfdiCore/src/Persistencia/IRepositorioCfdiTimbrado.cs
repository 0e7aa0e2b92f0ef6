using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
/// <summary>
/// Acceso read-only a los CFDI TIMBRADOS persistidos de cualquier tipo, por tipo+folio.
/// Devuelve el dominio <see cref="CfdiTimbradoDto"/> que abstrae el shape por tabla.
/// </summary>
public interface IRepositorioCfdiTimbrado
{
    /// <summary>
    /// Por tipo+folio. NULL si la factura no existe.
    /// </summary>
    Task<CfdiTimbradoDto?> ObtenerAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
}
