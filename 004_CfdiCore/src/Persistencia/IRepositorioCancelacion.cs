/*
 * Persists a cancellation acuse by comprobante type and folio, with an optional motive and
 * substitute UUID, checks whether one is already stored, and reads the motive captured in the ERP.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioCancelacion
{
    Task GuardarCancelacionAsync(TipoComprobante tipo, int folio,
        int idUsuario, byte[] acuseXml, string? motivo = null, string? uuidSustituto = null, CancellationToken ct = default);
    Task<bool> YaTienePersistenciaAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    Task<MotivoCapturadoErp> LeerMotivoCapturadoAsync(int folioFactura, CancellationToken ct = default);
}
