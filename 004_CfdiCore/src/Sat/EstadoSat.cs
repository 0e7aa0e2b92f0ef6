/*
 * The three SAT states of a CFDI: valid, cancelled or not found.
 */
namespace Cfdi.Core.Sat;
public enum EstadoSat
{
    Vigente,
    Cancelado,
    NoEncontrado
}
