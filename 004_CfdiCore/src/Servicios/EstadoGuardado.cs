/*
 * Four outcomes of saving a stamp, including already stored, conflict and persistence failure.
 */
namespace Cfdi.Core.Servicios;
public enum EstadoGuardado
{
    Guardado,
    YaEstaba,
    Conflicto,
    FalloPersistencia
}
