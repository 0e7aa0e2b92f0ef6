/*
 * Rewrites the CFDI date of one comprobante, keyed by type, folio and RFC, and returns an int.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioFechaCfdi
{
    Task<int> ActualizarFechaAsync(TipoComprobante tipo, int folio, string rfc, DateTime nuevaFecha, CancellationToken ct = default);
}
