using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
namespace Cfdi.Core.Servicios;
/// <summary>Cancela un CFDI ya timbrado.</summary>
public interface ICancelador
{
    // El tenant NO es parámetro: viene del contexto ambiente.
    Task<ResultadoCancelacion> CancelarAsync(TipoComprobante tipo, int folio, string? usuario,
        string motivo = "02", string? folioSustituto = null, CancellationToken ct = default);
}
