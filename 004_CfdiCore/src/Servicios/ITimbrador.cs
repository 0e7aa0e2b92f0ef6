using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Pac;
using Cfdi.Core.Resultados;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Timbra una factura a partir de su folio (parámetro obligatorio). Toda la
/// configuración (AMBIENTE, PAC, certificado, conexión al ERP) se resuelve
/// internamente.
/// </summary>
public interface ITimbrador
{
    // El tenant NO es parámetro: viene del contexto ambiente y la conexión del
    // repositorio (IRepositorioFactura) la lleva estampada por DI.
    Task<ResultadoTimbrado> TimbrarAsync(int folio, AmbientePacSolicitado ambiente = AmbientePacSolicitado.Auto, RelacionSolicitada? relacion = null, CancellationToken ct = default);
}
