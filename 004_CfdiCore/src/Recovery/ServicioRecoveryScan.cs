/*
 * Replays timbrado results that reached disk but may be missing from the database. Each queued
 * pending entry is checked against the repository for its comprobante type. Only entries whose
 * UUID is absent, and whose folio is free or holds that same UUID, get their XML reloaded, their
 * cadena regenerated and a save attempted under the retry policy. An entry moves to completados
 * only after a confirmed or successful save. Per-entry failures are logged and counted without
 * stopping the scan, while cancellation aborts it, and dry runs perform the checks without saving
 * or moving anything.
 */
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Recupera timbrados perdidos en BD: lee la cola <see cref="IRegistroPendientesRecovery"/>,
/// comprueba qué entradas no llegaron a BD (validando reintento por folio) y vuelve a
/// persistirlas.
/// </summary>
public sealed class ServicioRecoveryScan : IServicioRecoveryScan
{
    private readonly IRegistroPendientesRecovery _registro;
    private readonly IPoliticaReintentoBd _politica;
    private readonly IRepositorioFactura _repoFactura;
    private readonly IRepositorioPago _repoPago;
    private readonly IRepositorioTraslado _repoTraslado;
    private readonly IRepositorioDocumento _repoDocumento;
    private readonly IProveedorCadenaOriginal _cadena;
    private readonly ILogger<ServicioRecoveryScan> _log;

    public ServicioRecoveryScan(
        IRegistroPendientesRecovery registro,
        IPoliticaReintentoBd politica,
        IRepositorioFactura repoFactura,
        IRepositorioPago repoPago,
        IRepositorioTraslado repoTraslado,
        IRepositorioDocumento repoDocumento,
        IProveedorCadenaOriginal cadena,
        ILogger<ServicioRecoveryScan> log)
    {
        ArgumentNullException.ThrowIfNull(registro);
        ArgumentNullException.ThrowIfNull(politica);
        ArgumentNullException.ThrowIfNull(repoFactura);
        ArgumentNullException.ThrowIfNull(repoPago);
        ArgumentNullException.ThrowIfNull(repoTraslado);
        ArgumentNullException.ThrowIfNull(repoDocumento);
        ArgumentNullException.ThrowIfNull(cadena);
        ArgumentNullException.ThrowIfNull(log);
        _registro = registro;
        _politica = politica;
        _repoFactura = repoFactura;
        _repoPago = repoPago;
        _repoTraslado = repoTraslado;
        _repoDocumento = repoDocumento;
        _cadena = cadena;
        _log = log;
    }

    /// <summary>
    /// Every entry that passes the type filter counts as procesados and then ends in yaPersistidos,
    /// recuperados or fallidos. A dry-run entry that would be recovered adds to none of them, so
    /// procesados can exceed their sum.
    /// </summary>
    public async Task<ResumenScan> EjecutarAsync(
        TipoComprobante? filtroTipo = null,
        bool dryRun = false,
        CancellationToken ct = default)
    {
        int procesados = 0;
        int yaPersistidos = 0;
        int recuperados = 0;
        int fallidos = 0;

        await foreach (var (ruta, p) in _registro.ListarPendientesAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();

            // A null filtroTipo processes every type. Entries of other types are skipped without
            // being counted or moved.
            if (filtroTipo is { } t && p.Tipo != t) continue;
            procesados++;

            try
            {
                // Comprobar si realmente quedó un registro con ese uuid: si existe, lo movemos
                // a completados y no hay nada que hacer.
                if (await ResolverRepo(p.Tipo).ExisteUuidAsync(p.Uuid, ct).ConfigureAwait(false))
                {
                    _log.LogInformation(
                        "Pendiente {Tipo} {Folio} uuid {Uuid} ya persistido",
                        p.Tipo, p.Folio, p.Uuid);

                    // In a dry run the entry stays queued even though it is counted as
                    // yaPersistidos.
                    if (!dryRun)
                        await _registro.MoverACompletadosAsync(ruta, ct).ConfigureAwait(false);

                    yaPersistidos++;
                    continue;
                }

                // Si el folio ya lo ocupa OTRO uuid (p. ej. se re-timbró el mismo folio),
                // NO guardamos: se cuenta como fallido y la pendiente queda en cola para
                // revisión manual.
                var uuidActual = await ResolverRepo(p.Tipo).ObtenerUuidPorFolioAsync(p.Folio, ct).ConfigureAwait(false);
                // A null or empty folio UUID means the row is free, so saving may go ahead. The
                // comparison ignores case, so the same UUID in upper and lower case is not a
                // conflict. A conflicting entry stays queued and lands here again on every scan.
                if (!string.IsNullOrEmpty(uuidActual) &&
                    !string.Equals(uuidActual, p.Uuid, StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogError(
                        "Conflicto recovery {Tipo} {Folio}: pendiente uuid {Pendiente} pero la BD tiene {Actual} (folio re-timbrado); NO se sobrescribe",
                        p.Tipo, p.Folio, p.Uuid, uuidActual);
                    fallidos++;
                    continue;
                }

                // Cargar el XML del disco (si el archivo desapareció o quedó vacío,
                // no tenemos los bytes que perdimos).
                if (!File.Exists(p.RutaXmlTimbrado))
                {
                    _log.LogWarning(
                        "XML disco perdido: {Ruta} (uuid {Uuid})", p.RutaXmlTimbrado, p.Uuid);
                    fallidos++;
                    continue;
                }
                // The existence check and the read are separate steps. A file removed in between
                // makes ReadAllBytesAsync throw, and the general catch counts it as fallido.
                var bytes = await File.ReadAllBytesAsync(p.RutaXmlTimbrado, ct).ConfigureAwait(false);
                if (bytes.Length == 0)
                {
                    _log.LogWarning(
                        "XML disco vacío: {Ruta} (uuid {Uuid})", p.RutaXmlTimbrado, p.Uuid);
                    fallidos++;
                    continue;
                }

                if (dryRun)
                {
                    _log.LogInformation(
                        "(dry) recuperaría {Tipo} {Folio} uuid {Uuid}", p.Tipo, p.Folio, p.Uuid);
                    continue;
                }

                // Recuperar: regenerar cadena desde el XML timbrado y reintentar la persistencia.
                // Nunca volvemos a timbrar: el UUID ya está firmado por el SAT.
                var doc = new System.Xml.XmlDocument { PreserveWhitespace = false };
                // Loading from the raw bytes lets XmlDocument detect the encoding itself.
                // Malformed XML throws here and is counted as fallido, with the entry kept in the
                // queue.
                using (var ms = new MemoryStream(bytes))
                    doc.Load(ms);
                string cadena = _cadena.Generar(doc);

                // The lambda uses the token the policy passes in. The label, for example
                // "Recovery/Factura/1234", names the operation. If the policy call throws, the
                // entry is counted fallido and is not moved.
                await _politica.EjecutarConReintentosAsync(
                    ct2 => GuardarSegunTipo(p, bytes, cadena, ct2),
                    $"Recovery/{p.Tipo}/{p.Folio}",
                    ct).ConfigureAwait(false);

                // Éxito → mover a completados (si falla, la pendiente se re-procesa
                // y al re-validar Existe(uuid) cae al camino "ya persistido").
                await _registro.MoverACompletadosAsync(ruta, ct).ConfigureAwait(false);
                _log.LogInformation(
                    "Pendiente {Tipo} {Folio} uuid {Uuid} recuperado", p.Tipo, p.Folio, p.Uuid);
                // The count rises only after both the save and the move succeed. A throwing move
                // leaves the row saved but counts the entry as fallido.
                recuperados++;
            }
            catch (OperationCanceledException)
            {
                // Rethrowing ends the whole scan rather than counting a failure, and no
                // ResumenScan is returned for the entries already handled.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError(
                    ex,
                    "Falla persistente recuperando {Tipo} {Folio} uuid {Uuid}",
                    p.Tipo, p.Folio, p.Uuid);
                fallidos++;
            }
        }

        return new ResumenScan(procesados, yaPersistidos, recuperados, fallidos);
    }

    /// <summary>Adapter para uniformar Existe/ObtenerUuid de los 4 repos bajo un mismo código.</summary>
    private interface IRepositorioFacturaLike
    {
        Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct);
        /// <summary>UUID actualmente guardado para el folio, o null/vacío si la fila está libre.</summary>
        Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct);
    }

    /// <summary>
    /// A fresh adapter is built on each call, so one entry resolves twice. An unknown enum value
    /// throws, and the per-entry catch turns that into fallido.
    /// </summary>
    private IRepositorioFacturaLike ResolverRepo(TipoComprobante t) => t switch
    {
        TipoComprobante.Factura => new FacturaAdapter(_repoFactura),
        TipoComprobante.Pago => new PagoAdapter(_repoPago),
        TipoComprobante.Traslado => new TrasladoAdapter(_repoTraslado),
        TipoComprobante.Documento => new DocumentoAdapter(_repoDocumento),
        _ => throw new ArgumentOutOfRangeException(nameof(t), t, "Tipo no soportado."),
    };

    /// <summary>
    /// Saving dispatches straight to the typed repository because GuardarTimbradoAsync is not on
    /// the adapter interface. Each type receives the same bytes, folio and regenerated cadena.
    /// </summary>
    private Task GuardarSegunTipo(PendienteRecuperacionDto p, byte[] bytes, string cadena, CancellationToken ct) => p.Tipo switch
    {
        TipoComprobante.Factura => _repoFactura.GuardarTimbradoAsync(bytes, p.Folio, cadena, ct),
        TipoComprobante.Pago => _repoPago.GuardarTimbradoAsync(bytes, p.Folio, cadena, ct),
        TipoComprobante.Traslado => _repoTraslado.GuardarTimbradoAsync(bytes, p.Folio, cadena, ct),
        TipoComprobante.Documento => _repoDocumento.GuardarTimbradoAsync(bytes, p.Folio, cadena, ct),
        _ => throw new ArgumentOutOfRangeException(nameof(p.Tipo), p.Tipo, "Tipo no soportado."),
    };

    /// <summary>
    /// Each adapter only forwards the two calls, so EjecutarAsync handles all four repository types
    /// with one code path.
    /// </summary>
    private sealed record FacturaAdapter(IRepositorioFactura R) : IRepositorioFacturaLike
    {
        public Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct) => R.ExisteUuidAsync(uuid, ct);
        public Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct) => R.ObtenerUuidPorFolioAsync(folio, ct);
    }

    private sealed record PagoAdapter(IRepositorioPago R) : IRepositorioFacturaLike
    {
        public Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct) => R.ExisteUuidAsync(uuid, ct);
        public Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct) => R.ObtenerUuidPorFolioAsync(folio, ct);
    }

    private sealed record TrasladoAdapter(IRepositorioTraslado R) : IRepositorioFacturaLike
    {
        public Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct) => R.ExisteUuidAsync(uuid, ct);
        public Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct) => R.ObtenerUuidPorFolioAsync(folio, ct);
    }

    private sealed record DocumentoAdapter(IRepositorioDocumento R) : IRepositorioFacturaLike
    {
        public Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct) => R.ExisteUuidAsync(uuid, ct);
        public Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct) => R.ObtenerUuidPorFolioAsync(folio, ct);
    }
}
