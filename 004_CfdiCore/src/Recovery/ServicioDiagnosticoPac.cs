/*
 * Answers, for one folio, whether the PAC recognises its pre-stamp XML, and returns the outcome as
 * a ResultadoDiagnosticoGetUuid state rather than throwing for expected gaps. It loads the company
 * configuration by RFC and resolves the test or production environment through the resolver. It
 * then reads the pre-stamp XML from the local store and only after that queries the PAC. Each
 * early exit carries a message, a zero length and the environment flag known at that point.
 */
using Cfdi.Core.Almacen;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Recovery
{
    /// <summary>Sondeo <c>getUUID</c> de solo lectura: lee el XML pre-timbre del almacén y le
    /// pregunta al PAC por el UUID dentro de un try/catch propio, para distinguir (1) falta el archivo, (2) el
    /// PAC respondió pero no reconoce, y (3) la consulta en sí falló. Nunca llama a timbrar: no consume
    /// crédito ni folio SAT.</summary>
    public sealed class ServicioDiagnosticoPac : IServicioDiagnosticoPac
    {
        private readonly IPac _pac;
        private readonly IAlmacenCfdi _almacen;
        private readonly IProveedorConfiguracionEmpresa _configs;
        private readonly IResolutorAmbientePac _resolutorAmbiente;
        private readonly ILogger<ServicioDiagnosticoPac> _log;

        public ServicioDiagnosticoPac(IPac pac, IAlmacenCfdi almacen, IProveedorConfiguracionEmpresa configs,
            IResolutorAmbientePac resolutorAmbiente, ILogger<ServicioDiagnosticoPac> log)
        {
            ArgumentNullException.ThrowIfNull(pac);
            ArgumentNullException.ThrowIfNull(almacen);
            ArgumentNullException.ThrowIfNull(configs);
            ArgumentNullException.ThrowIfNull(resolutorAmbiente);
            ArgumentNullException.ThrowIfNull(log);
            _pac = pac; _almacen = almacen; _configs = configs; _resolutorAmbiente = resolutorAmbiente; _log = log;
        }

        /// <inheritdoc />
        public async Task<ResultadoDiagnosticoGetUuid> ConsultarGetUuidAsync(TipoComprobante tipo, int folio,
            string rfcEmisor, bool forzarSandbox = false, CancellationToken ct = default)
        {
            // A blank RFC is a caller error and throws, unlike a missing configuration, which
            // becomes a result.
            ArgumentException.ThrowIfNullOrWhiteSpace(rfcEmisor);

            var cfg = await _configs.ObtenerAsync(rfcEmisor, ct).ConfigureAwait(false);
            // Returned before the environment is resolved, so the test-environment flag is
            // reported as false here.
            if (cfg == null)
                return new ResultadoDiagnosticoGetUuid(EstadoDiagnosticoGetUuid.SinConfiguracion, null,
                    $"No hay ConfiguracionEmpresa para el RFC {rfcEmisor} en esta instalación.", 0, false);

            // El ambiente (pruebas o producción) lo decide el resolutor según la empresa y el override.
            var opt = forzarSandbox ? AmbientePacSolicitado.ForzarSandbox : AmbientePacSolicitado.Auto;
            bool esPruebas = _resolutorAmbiente.EsAmbientePruebas(cfg.EnProduccion, opt);

            var preTimbre = await _almacen.LeerPreTimbreAsync(rfcEmisor, tipo, folio, ct).ConfigureAwait(false);
            // A null and an empty file both mean nothing can be sent; the message names the
            // machine because the file lives only on the disk where stamping was attempted.
            if (preTimbre == null || preTimbre.Length == 0)
                return new ResultadoDiagnosticoGetUuid(EstadoDiagnosticoGetUuid.SinPreTimbre, null,
                    $"No hay XML pre-timbre para {tipo} {folio} (RFC {rfcEmisor}) en el disco de {Environment.MachineName}. Ese archivo es local a la máquina que intentó el timbrado.",
                    0, esPruebas);

            // Only the PAC call is guarded: configuration and storage errors still propagate, so
            // PacFallo reports a failure of the query itself.
            try
            {
                // A null or empty UUID means the PAC answered but does not recognise the document;
                // any other value is returned as found, together with the XML length.
                var uuid = await _pac.ConsultarUuidTimbradoAsync(preTimbre, cfg.Pac, esPruebas, ct).ConfigureAwait(false);
                return string.IsNullOrEmpty(uuid)
                    ? new ResultadoDiagnosticoGetUuid(EstadoDiagnosticoGetUuid.PacNoReconoce, null, "El PAC respondió sin UUID (no reconoce el comprobante).", preTimbre.Length, esPruebas)
                    : new ResultadoDiagnosticoGetUuid(EstadoDiagnosticoGetUuid.UuidEncontrado, uuid, null, preTimbre.Length, esPruebas);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Logged as a warning and returned with the exception message; cancellation was
                // rethrown above, so it still ends the call.
                _log.LogWarning(ex, "getUUID falló para {Tipo} {Folio} (RFC {Rfc})", tipo, folio, rfcEmisor);
                return new ResultadoDiagnosticoGetUuid(EstadoDiagnosticoGetUuid.PacFallo, null, ex.Message, preTimbre.Length, esPruebas);
            }
        }
    }
}
