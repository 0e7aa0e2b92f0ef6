/*
 * Sweeps the stamping ledger and finds entries whose type's repository returns no UUID for their
 * folio. For each one it downloads the already stamped XML from the PAC by the ledger's UUID,
 * hands it to the save service, and tallies the results into a ResumenBackfill. EjecutarAsync
 * drives the sweep and calls RecuperarFolioAsync for each missing row; RecuperarFolioAsync can
 * also be called alone for one folio, optionally with a preloaded configuration. A failure on one
 * entry is logged and counted, and the sweep moves on; only cancellation stops it. In diagnostic
 * mode nothing is downloaded or written, only counted.
 */
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Servicios;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Recovery
{
    /// <summary>Recupera comprobantes que el ledger marca como timbrados pero que no tienen fila fiscal:
    /// baja el XML tal cual lo timbró el PAC con <c>ObtenerCfdiPorUuidAsync</c> y lo persiste
    /// SIN volver a timbrar (no consume folio SAT ni crédito).</summary>
    public sealed class ServicioBackfillLedger : IServicioBackfillLedger
    {
        private readonly ILedgerTimbrado _ledger;
        private readonly IProveedorConfiguracionEmpresa _configs;
        private readonly IPac _pac;
        private readonly IGuardadoTimbrado _guardado;
        /// <summary>
        /// One repository per TipoComprobante; ObtenerUuidPorFolioAsync picks among them to tell
        /// whether a folio already has its fiscal row.
        /// </summary>
        private readonly IRepositorioFactura _repoFactura;
        private readonly IRepositorioPago _repoPago;
        private readonly IRepositorioTraslado _repoTraslado;
        private readonly IRepositorioDocumento _repoDocumento;
        private readonly ILogger<ServicioBackfillLedger> _log;

        public ServicioBackfillLedger(
            ILedgerTimbrado ledger, IProveedorConfiguracionEmpresa configs, IPac pac, IGuardadoTimbrado guardado,
            IRepositorioFactura repoFactura, IRepositorioPago repoPago, IRepositorioTraslado repoTraslado,
            IRepositorioDocumento repoDocumento, ILogger<ServicioBackfillLedger> log)
        {
            // Every dependency is checked here, so a missing registration fails at construction
            // rather than partway through a sweep.
            ArgumentNullException.ThrowIfNull(ledger);
            ArgumentNullException.ThrowIfNull(configs);
            ArgumentNullException.ThrowIfNull(pac);
            ArgumentNullException.ThrowIfNull(guardado);
            ArgumentNullException.ThrowIfNull(repoFactura);
            ArgumentNullException.ThrowIfNull(repoPago);
            ArgumentNullException.ThrowIfNull(repoTraslado);
            ArgumentNullException.ThrowIfNull(repoDocumento);
            ArgumentNullException.ThrowIfNull(log);
            _ledger = ledger; _configs = configs; _pac = pac; _guardado = guardado;
            _repoFactura = repoFactura; _repoPago = repoPago; _repoTraslado = repoTraslado; _repoDocumento = repoDocumento;
            _log = log;
        }

        /// <inheritdoc />
        public async Task<ResumenBackfill> EjecutarAsync(bool soloDiagnostico, CancellationToken ct = default)
        {
            // revisados counts every ledger entry; sinFilaFiscal counts those with no UUID in
            // their repository, in dry runs too. Example: 10 entries, 7 with a row, dry run gives
            // (10, 3, 0, 0).
            int revisados = 0, sinFilaFiscal = 0, recuperados = 0, fallidos = 0;

            await foreach (var entrada in _ledger.ListarTimbradosAsync(ct).ConfigureAwait(false))
            {
                // Checked per entry so a cancelled sweep stops before the next repository or PAC
                // call; the rethrow below keeps cancellation from being counted as a failed entry.
                ct.ThrowIfCancellationRequested();
                revisados++;
                try
                {
                    // An unsupported type throws here and lands in the generic catch, counting as
                    // one failure.
                    var uuidExistente = await ObtenerUuidPorFolioAsync(entrada.Tipo, entrada.Folio, ct).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(uuidExistente))
                    {
                        _log.LogDebug("[backfill] {Tipo} folio {Folio} ya tiene fila fiscal (uuid {Uuid}); se omite", entrada.Tipo, entrada.Folio, uuidExistente);
                        continue; // ya persistido: nada que recuperar
                    }

                    sinFilaFiscal++;
                    if (soloDiagnostico)
                    {
                        _log.LogInformation("[backfill] folio {Folio} sin fila fiscal (dry)", entrada.Folio);
                        continue;
                    }

                    var rfcEmisor = entrada.RfcEmisor;
                    // An entry with no emitter RFC is counted as failed without a configuration
                    // lookup or PAC call.
                    if (string.IsNullOrEmpty(rfcEmisor))
                    {
                        _log.LogWarning("[backfill] sin ConfiguracionEmpresa para RFC {Rfc}; no se puede recuperar {Tipo} folio {Folio}", rfcEmisor, entrada.Tipo, entrada.Folio);
                        fallidos++;
                        continue;
                    }

                    // A false result covers both a missing configuration and a save state other
                    // than Guardado or YaEstaba; exceptions from the PAC download or the save
                    // reach the catch below instead.
                    if (await RecuperarFolioAsync(entrada.Tipo, entrada.Folio, entrada.Uuid, rfcEmisor, ct).ConfigureAwait(false))
                        recuperados++;
                    else
                        fallidos++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    fallidos++;
                    _log.LogError(ex, "[backfill] falla recuperando {Tipo} folio {Folio}; se omite esta fila y continúa el barrido", entrada.Tipo, entrada.Folio);
                }
            }

            return new ResumenBackfill(revisados, sinFilaFiscal, recuperados, fallidos);
        }

        /// <inheritdoc />
        public async Task<bool> RecuperarFolioAsync(TipoComprobante tipo, int folio, string uuid, string rfcEmisor,
            CancellationToken ct = default, ConfiguracionEmpresa? cfg = null)
        {
            // A caller-supplied configuration skips the lookup; otherwise it is loaded by the
            // emitter RFC.
            cfg ??= await _configs.ObtenerAsync(rfcEmisor, ct).ConfigureAwait(false);
            if (cfg == null)
            {
                _log.LogWarning("[backfill] sin ConfiguracionEmpresa para RFC {Rfc}; no se puede recuperar {Tipo} folio {Folio}", rfcEmisor, tipo, folio);
                return false;
            }

            // Downloads by the ledger's UUID with the company's PAC settings; this is retrieval,
            // not stamping, and any exception propagates to the caller.
            var xml = await _pac.ObtenerCfdiPorUuidAsync(uuid, rfcEmisor, cfg.Pac, ct).ConfigureAwait(false);
            var r = await _guardado.GuardarAsync(tipo, folio, uuid, xml, ct).ConfigureAwait(false);
            // Both states mean the fiscal row now exists: YaEstaba covers a row
            // that was already written, so a rerun is not counted as a failure.
            if (r.Estado is EstadoGuardado.Guardado or EstadoGuardado.YaEstaba)
            {
                _log.LogInformation("[backfill] {Tipo} folio {Folio} recuperado del PAC y persistido ({Estado})", tipo, folio, r.Estado);
                return true;
            }

            _log.LogError("[backfill] {Tipo} folio {Folio} no se pudo persistir ({Estado}): {Mensaje}", tipo, folio, r.Estado, r.MensajeError);
            return false;
        }

        /// <summary>
        /// Returns the folio's stored UUID from the repository of its type; a null or empty result
        /// is what EjecutarAsync reads as no fiscal row.
        /// </summary>
        private Task<string> ObtenerUuidPorFolioAsync(TipoComprobante tipo, int folio, CancellationToken ct) => tipo switch
        {
            TipoComprobante.Factura   => _repoFactura.ObtenerUuidPorFolioAsync(folio, ct),
            TipoComprobante.Pago      => _repoPago.ObtenerUuidPorFolioAsync(folio, ct),
            TipoComprobante.Traslado  => _repoTraslado.ObtenerUuidPorFolioAsync(folio, ct),
            TipoComprobante.Documento => _repoDocumento.ObtenerUuidPorFolioAsync(folio, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado.")
        };
    }
}
