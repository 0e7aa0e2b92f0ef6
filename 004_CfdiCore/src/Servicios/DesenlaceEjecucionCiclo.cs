/*
 * Outcome of a cycle run: Ejecutado, or one of four other outcomes.
 */
namespace Cfdi.Core.Servicios;
public enum DesenlaceEjecucionCiclo
{
    Ejecutado,
    CicloEnCurso,
    CicloReciente,
    SinEmisores,
    Deshabilitado
}
