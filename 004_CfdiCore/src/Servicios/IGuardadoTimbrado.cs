using Cfdi.Core.Modelo;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Persistencia del timbrado. Guarda el XML timbrado y consagra el UUID en el ledger.
/// </summary>
public interface IGuardadoTimbrado
{
    /// <summary>
    /// YaEstaba and Conflicto tell a repeated save of the same UUID apart from a different UUID
    /// already consecrated.
    /// </summary>
    Task<ResultadoGuardado> GuardarAsync(TipoComprobante tipo, int folio, string uuid,
        byte[] xmlTimbrado, CancellationToken ct = default);
}
