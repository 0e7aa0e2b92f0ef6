/*
 * A no-op ledger: every claim is granted, markers and saves keep nothing, and every lookup or
 * listing comes back empty. Stamping therefore goes ahead with no guard against double emission
 * and no data to recover after a crash.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Timbrado;

// Implementación nula del ledger crash-safe: se usa cuando la aplicación corre sin BD del ERP o en pruebas.
// No impide doble emisión pero tampoco pierde información: el timbrado continúa como sin ledger.
public sealed class LedgerTimbradoNulo : ILedgerTimbrado
{
    /// <summary>
    /// The class holds no state, so this one shared instance can serve every caller.
    /// </summary>
    public static readonly LedgerTimbradoNulo Instancia = new();

    /// <summary>
    /// Always grants the claim with a null second value, so a caller never sees a folio as in
    /// process, cancelled or under review.
    /// </summary>
    public Task<ResultadoReclamo> ReclamarAsync(TipoComprobante tipo, int folio, string rfcEmisor, CancellationToken ct = default)
        => Task.FromResult(new ResultadoReclamo(EstadoReclamo.Reclamado, null));

    /// <summary>
    /// Returns false because nothing was recorded for the folio.
    /// </summary>
    public Task<bool> MarcarTimbradoAsync(TipoComprobante tipo, int folio, string uuid, CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// Returns true, unlike the other boolean markers, so a send attempt is never blocked here.
    /// </summary>
    public Task<bool> MarcarEnvioAsync(TipoComprobante tipo, int folio, int? intento, CancellationToken ct = default)
        => Task.FromResult(true);
    public Task<bool> LiberarAsync(TipoComprobante tipo, int folio, string motivo, int? intento = null, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task MarcarCancelSolicitadoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default) => Task.CompletedTask;
    public Task MarcarCanceladoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default) => Task.CompletedTask;
    public Task MarcarRevisionAsync(TipoComprobante tipo, int folio, string motivo, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// There is no entry to resolve, so the result is false whatever destino, uuid or
    /// permitirEnProceso are.
    /// </summary>
    public Task<bool> ResolverAsync(TipoComprobante tipo, int folio, ResolucionRevision destino, string? uuid, string motivo, bool permitirEnProceso = false, CancellationToken ct = default)
        => Task.FromResult(false);

    public async IAsyncEnumerable<EntradaLedgerVencida> ListarVencidosAsync(bool incluirRevision = false, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The already-completed await gives the async iterator an await, and the yield break below
        // ends it with zero entries.
        await Task.CompletedTask;
        yield break;
    }

    /// <summary>
    /// The XML is discarded, so LeerPreTimbreAsync returns null even right after a save.
    /// </summary>
    public Task GuardarPreTimbreAsync(TipoComprobante tipo, int folio, byte[] xml, string rfcEmisor, CancellationToken ct = default) => Task.CompletedTask;
    public Task<PreTimbreGuardado?> LeerPreTimbreAsync(TipoComprobante tipo, int folio, CancellationToken ct = default) => Task.FromResult<PreTimbreGuardado?>(null);

    public Task<EntradaLedgerVencida?> ObtenerVencidaAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
        => Task.FromResult<EntradaLedgerVencida?>(null);

    public async IAsyncEnumerable<EntradaLedgerTimbrada> ListarTimbradosAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.CompletedTask;
        yield break;
    }

    /// <summary>
    /// No orphan is ever stored, so every folio yields null.
    /// </summary>
    public Task<string?> LeerHuerfanoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default) => Task.FromResult<string?>(null);
}
