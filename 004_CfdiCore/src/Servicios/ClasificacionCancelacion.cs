/*
 * Five classifications of a cancellation, ranging from compliant to not found.
 */
namespace Cfdi.Core.Servicios;
public enum ClasificacionCancelacion
{
    Conforme,
    AcuseFaltante,
    ExposicionLegal,
    EnProceso,
    NoEncontrado
}
