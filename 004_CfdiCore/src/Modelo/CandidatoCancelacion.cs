/*
 * Immutable record of one voucher's identity, parties, total and cancellation flags.
 */
namespace Cfdi.Core.Modelo
{
    public sealed record class CandidatoCancelacion(TipoComprobante Tipo, int Folio, string Uuid, string RfcEmisor, string RfcReceptor, decimal Total, bool CanceladoErp, bool CanceladoCfdi);
}
