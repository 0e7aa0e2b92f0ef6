using Cfdi.Core.Modelo;
namespace Cfdi.Core.Timbrado;
/// <summary>
/// Ledger persistente del INTENTO de timbrado, ANTES del PAC. Al disparar dos veces el mismo
/// folio, el 2.o disparo se detiene AQUÍ con <see cref="EstadoReclamo"/> (ni segunda transacción
/// al PAC ni segundo CFDI/UUID).
/// </summary>
public interface ILedgerTimbrado
{
    /// <summary>
    /// Toma el disparo. Atómico (UPDLOCK/HOLDLOCK): solo UN caller concurrente obtiene
    /// <see cref="EstadoReclamo.Reclamado"/>.
    /// <param name="tipo">Tipo CFDI del comprobante reclamado.</param>
    /// <param name="folio">Folio del comprobante dentro del tipo.</param>
    /// <param name="rfcEmisor">RFC del emisor del comprobante.</param>
    /// <param name="ct">CancellationToken heredado del caller.</param>
    /// </summary>
    Task<ResultadoReclamo> ReclamarAsync(TipoComprobante tipo, int folio, string rfcEmisor,
        CancellationToken ct = default);
    /// <summary>
    /// Consecrates the UUID. A true return means the row already holds a different UUID (a
    /// double-stamping conflict) and was not moved.
    /// </summary>
    Task<bool> MarcarTimbradoAsync(TipoComprobante tipo, int folio, string uuid, CancellationToken ct = default);
    /// <summary>
    /// Records the send before calling the PAC, so a crash after the send can still be found by
    /// recovery.
    /// </summary>
    Task<bool> MarcarEnvioAsync(TipoComprobante tipo, int folio, int? intento, CancellationToken ct = default);
    /// <summary>
    /// Libera un reclamo cuando el PAC rechazó la petición SIN consumar el timbre.
    /// </summary>
    Task<bool> LiberarAsync(TipoComprobante tipo, int folio, string? motivo, int? intento = default, CancellationToken ct = default);
    /// <summary>
    /// Cancellation states follow a stamped row.
    /// </summary>
    Task MarcarCancelSolicitadoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    Task MarcarCanceladoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    /// <summary>
    /// Retira el folio de la operación en curso y lo deja PENDIENTE para revisión humana.
    /// </summary>
    Task MarcarRevisionAsync(TipoComprobante tipo, int folio, string motivo, CancellationToken ct = default);
    /// <summary>
    /// Resolución MANUAL de un folio en Revision: destino Fallido (libera para reintentar) o
    /// Timbrado (consagra el UUID). Devuelve true si se movió la fila.
    /// </summary>
    Task<bool> ResolverAsync(TipoComprobante tipo, int folio, ResolucionRevision destino,
        string? uuid, string? motivo, bool permitirEnProceso = false, CancellationToken ct = default);
    /// <summary>
    /// Filas 'Timbrando' viejas. El caller las puede localizar o reanudar y
    /// luego llama a <see cref="LiberarAsync"/>. <paramref name="incluirRevision"/>: modo aparte
    /// para la resolucion manual, NUNCA el barrido periodico.
    /// </summary>
    IAsyncEnumerable<EntradaLedgerVencida> ListarVencidosAsync(bool incluirRevision = false, CancellationToken ct = default);
    /// <summary>Una fila especifica vencida (para liberarla puntualmente).</summary>
    Task<EntradaLedgerVencida?> ObtenerVencidaAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    /// <summary>
    /// Guarda el XML SELLADO (pre-timbre, listo para el PAC) en la fila del reclamo, para poder
    /// reconsultar el UUID exacto.
    /// </summary>
    Task GuardarPreTimbreAsync(TipoComprobante tipo, int folio, byte[] xml, string rfcEmisor,
        CancellationToken ct = default);
    /// <summary>
    /// Null when no pre-stamp was saved; positive lookup and recovery both need it.
    /// </summary>
    Task<PreTimbreGuardado?> LeerPreTimbreAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    /// <summary>
    /// Reads a UUID left orphaned on the row; null when there is none.
    /// </summary>
    Task<string?> LeerHuerfanoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    /// <summary>
    /// Snapshot DE SOLO LECTURA de las filas TIMBRADAS para la consulta contra el SAT.
    /// </summary>
    IAsyncEnumerable<EntradaLedgerTimbrada> ListarTimbradosAsync(CancellationToken ct = default);
}
