/*
 * Four outcomes of an upsert on a tracking row, including no change.
 */
namespace Cfdi.Core.Persistencia;
public enum ResultadoUpsertSeguimiento
{
    AltaNueva,
    Actualizada,
    Reabierta,
    SinCambio
}
