using Cfdi.Core.Modelo;
using Cfdi.Core.Configuracion;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Backfill del ledger contra el timbrado completado: recupera pre-timbres huerfanos y
/// reconcilia filas SIN PreTimbre.
/// </summary>
public interface IServicioBackfillLedger
{
    /// <summary>
    /// Itera el ledger. <paramref name="soloDiagnostico"/>: nunca envia a un PAC ni escribe.
    /// </summary>
    Task<ResumenBackfill> EjecutarAsync(bool soloDiagnostico, CancellationToken ct = default);

    /// <summary>
    /// Recupera UN folio especifico dentro del round-trip de recovery.
    /// </summary>
    /// <param name="tipo">Tipo de comprobante del ledger.</param>
    /// <param name="folio">Folio a recuperar.</param>
    /// <param name="uuid">UUID del timbre ya validado.</param>
    /// <param name="rfcEmisor">RFC emisor.</param>
    /// <param name="cfg">Configuración de la empresa, opcional.</param>
    Task<bool> RecuperarFolioAsync(
        TipoComprobante tipo,
        int folio,
        string uuid,
        string rfcEmisor,
        CancellationToken ct = default,
        ConfiguracionEmpresa? cfg = null);
}
