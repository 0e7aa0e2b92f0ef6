using Cfdi.Core.Modelo;
using Cfdi.Core.Sat;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Verifica fiscalmente un CFDI de salida contra el SAT.
/// </summary>
public interface IVerificadorCfdiFiscal
{
    /// <summary>
    /// Indeterminado covers network failures, rejections and unexpected states, and must not be
    /// read as Vigente.
    /// </summary>
    Task<VeredictoCfdiFiscal> VerificarAsync(TipoComprobante tipo, int folio, string uuid, CancellationToken ct = default);
}
