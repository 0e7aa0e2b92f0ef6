/*
 * Picks the ITimbrador that stamps the given comprobante type.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
public interface ITimbradorFactory
{
    ITimbrador Resolver(TipoComprobante tipo);
}
