using Cfdi.Core.Modelo;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Scan de folios recuperables: folio SIN fila en el ledger con CFDI timbrado.
/// </summary>
public interface IServicioRecoveryScan
{
    /// <summary>
    /// Busca folios recuperables. <paramref name="dryRun"/> SOLO clasifica.
    /// </summary>
    Task<ResumenScan> EjecutarAsync(
        TipoComprobante? filtroTipo = null,
        bool dryRun = false,
        CancellationToken ct = default);
}
