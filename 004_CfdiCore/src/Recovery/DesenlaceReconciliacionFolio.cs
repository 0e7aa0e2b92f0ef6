/*
 * Outcome of reconciling one ledger folio, as reported by ReconciliarFolioAsync.
 */
namespace Cfdi.Core.Recovery;

public enum DesenlaceReconciliacionFolio
{
    Sanado,
    SinEvidencia,
    NoEvaluable
}
