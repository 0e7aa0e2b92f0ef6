/*
 * Outcomes of claiming a folio in the stamping ledger; per the ledger, only one concurrent caller
 * gets Reclamado.
 */
namespace Cfdi.Core.Timbrado;
public enum EstadoReclamo
{
    Reclamado,
    YaTimbrado,
    EnProceso,
    Cancelado,
    Revision
}
