using Cfdi.Core.Modelo;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Reconciliación del ledger contra los folios con CFDI timbrado. Cierra las filas SIN PreTimbre
/// que quedaron colgadas.
/// </summary>
public interface IServicioReconciliacionLedger
{
    /// <summary>
    /// Recorre las filas Timbrando y, opcionalmente, las filas Revision sin PreTimbre.
    /// <paramref name="opciones"/> lleva los interruptores de la reconciliación.
    /// </summary>
    Task<ResumenReconciliacion> EjecutarAsync(OpcionesReconciliacion? opciones, CancellationToken ct = default);

    /// <summary>
    /// Igual que <see cref="EjecutarAsync(OpcionesReconciliacion?,CancellationToken)"/> con todos
    /// los flags en el valor por defecto.
    /// </summary>
    Task<ResumenReconciliacion> EjecutarAsync(bool incluirRevision = false, CancellationToken ct = default);

    /// <summary>
    /// Reconcilia UN `(tipo, folio)`. Devuelve el <see cref="DesenlaceReconciliacionFolio"/>.
    /// </summary>
    Task<ResultadoReconciliacionFolio> ReconciliarFolioAsync(
        TipoComprobante tipo, int folio, CancellationToken ct = default);
}
