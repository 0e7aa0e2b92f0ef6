using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sellado;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Cancela un CFDI existente en el PAC EDICOM y persiste el acuse
/// en BD. Resuelve UUID/RFCs desde BD y el CSD desde la configuración
/// del emisor.
/// </summary>
public sealed class CanceladorEdicom : ICancelador
{
    private readonly IPac _pac;
    private readonly IRepositorioFactura _factura;
    private readonly IRepositorioPago _pago;
    private readonly IRepositorioTraslado _traslado;
    private readonly IRepositorioDocumento _documento;
    private readonly IRepositorioCancelacion _cancelacionRepo;
    private readonly IProveedorConfiguracionEmpresa _configs;
    private readonly IResolutorEmisor? _resolutor;  // null = resolución por RFC
    private readonly ILogger<CanceladorEdicom> _log;
    private readonly Timbrado.ILedgerTimbrado _ledger;
    private readonly Cfdi.Core.Abstractions.IRegistroErrorTimbrado _registroError;

    // Repositorio de seguimiento de cancelación (opcional).
    private readonly IRepositorioSeguimientoCancelacion? _seguimiento;

    /// <summary>
    /// <paramref name="resolutor"/> es opcional (default null): si se omite, la config del
    /// emisor se resuelve por RFC (<see cref="IProveedorConfiguracionEmpresa.ObtenerAsync"/>).
    /// Si va resuelto, la config se resuelve por <c>ClaveComercial</c>: dos emisores de una
    /// misma razón social pueden compartir RFC pero tener distinto CSD y distinto acceso al PAC.
    /// </summary>
    public CanceladorEdicom(
        IPac pac,
        IRepositorioFactura factura,
        IRepositorioPago pago,
        IRepositorioTraslado traslado,
        IRepositorioDocumento documento,
        IRepositorioCancelacion cancelacionRepo,
        IProveedorConfiguracionEmpresa configs,
        ILogger<CanceladorEdicom> log,
        IResolutorEmisor? resolutor = null,
        Timbrado.ILedgerTimbrado? ledger = null,
        Cfdi.Core.Abstractions.IRegistroErrorTimbrado? registroError = null,
        IRepositorioSeguimientoCancelacion? seguimiento = null)
    {
        _pac = pac;
        _factura = factura;
        _pago = pago;
        _traslado = traslado;
        _documento = documento;
        _cancelacionRepo = cancelacionRepo;
        _configs = configs;
        _resolutor = resolutor;
        _log = log;
        // Null-object defaults let the ledger and error registration be called without null
        // checks. Tracking and the resolver stay nullable and are checked where they are used.
        _ledger = ledger ?? Timbrado.LedgerTimbradoNulo.Instancia;
        _registroError = registroError ?? RegistroErrorTimbradoNulo.Instancia;
        _seguimiento = seguimiento;
    }

    /// <summary>
    /// <paramref name="motivo"/> es el motivo SAT de cancelación (default 02). Cuando llega el
    /// centinela <see cref="MotivosCancelacion.Erp"/>, el motivo viene del ERP:
    /// <para>se <b>usa el que capturó el dispatcher y persistió</b> para la Factura. Este servicio
    /// <b>lee de BD</b> el motivo capturado
    /// (<see cref="Persistencia.IRepositorioCancelacion.LeerMotivoCapturadoAsync"/>) y, mediante
    /// <see cref="ReglaMotivoCancelacionErp"/>, lo aplica o —si faltó o es inválido— <b>rechaza sin llamar
    /// al PAC</b> (política conservadora: una cancelación ya solicitada es costosa de deshacer).</para>
    /// </summary>
    public async Task<ResultadoCancelacion> CancelarAsync(
        TipoComprobante tipo,
        int folio,
        string usuario,
        string motivo = "02",
        string? folioSustituto = null,
        CancellationToken ct = default)
    {
        // Se normaliza PRIMERO el sustituto para que el resto del flujo lea un valor ya
        // recortado y no vacío.
        // Se exige el id numérico del usuario para no persistir un valor incorrecto
        // como responsable de la cancelación.
        folioSustituto = string.IsNullOrWhiteSpace(folioSustituto) ? null : folioSustituto.Trim();
        // Rejects anything that is not a positive integer in invariant culture, for example "0",
        // "-3", " " or "abc". The parsed id is later stored as the person responsible.
        if (!int.TryParse(usuario, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idUsuario) || idUsuario <= 0)
        {
            return new ResultadoCancelacion(
                Aceptada: false,
                CodigoEstatus: string.Empty,
                AcuseXml: null,
                NoSeLlamoAlPac: true,
                Mensaje: $"Usuario de cancelación inválido: '{usuario}'. Debe ser el id numérico del usuario del sistema (Clave_Siete) para registrar el responsable de la cancelación.");
        }

        // Si el Documento es en realidad un Recibo de Pago, se cancela por la ruta de Pago,
        // no por Documento.
        if (tipo == TipoComprobante.Documento &&
            await _documento.EsReciboDePagoAsync(folio, ct).ConfigureAwait(false))
        {
            _log.LogInformation(
                "Folio {Folio} llegó como Documento pero es Recibo de Pago; se cancela como Pago.",
                folio);
            // The type is rewritten before ResolverAsync, so the UUID, RFCs and total are read
            // through the Pago path. Every later record, such as the ledger, tracking and errors,
            // uses Pago as well.
            tipo = TipoComprobante.Pago;
        }

        var datos = await ResolverAsync(tipo, folio, ct);
        if (datos == null)
        {
            return new ResultadoCancelacion(
                Aceptada: false,
                CodigoEstatus: string.Empty,
                AcuseXml: null,
                NoSeLlamoAlPac: true,
                Mensaje: $"Folio {folio} de tipo {tipo} no existe en la BD.");
        }

        // The fallback readers return an empty UUID when UuidTimbrado is null. That makes an
        // existing but unstamped record fail here instead of being sent to the PAC.
        var (rfc, _, uuid, _) = datos;
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return new ResultadoCancelacion(
                Aceptada: false,
                CodigoEstatus: string.Empty,
                AcuseXml: null,
                NoSeLlamoAlPac: true,
                Mensaje: $"Folio {folio} de tipo {tipo} no tiene UUID timbrado en BD; ¿ya fue timbrado?");
        }

        // El motivo viene del ERP → se usa el que capturó el dispatcher. Solo Factura lo
        // persiste. Si falta o es inválido → se rechaza SIN llamar al PAC (conservador).
        if (MotivosCancelacion.EsDesdeErp(motivo))
        {
            MotivoCapturadoErp? capturado = null;
            if (tipo == TipoComprobante.Factura)
            {
                try
                {
                    // Only Factura persists the captured reason. For every other type, capturado
                    // stays null and Decidir settles the outcome.
                    capturado = await _cancelacionRepo.LeerMotivoCapturadoAsync(folio, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Fallo al leer el motivo capturado: se rechaza SIN llamar al PAC,
                    // igual que falta/inválido. No se lanza: el caller recibe un ResultadoCancelacion
                    // fallido con el mensaje de la excepción.
                    _log.LogWarning(ex, "No se pudo leer el motivo capturado de la Factura {Folio}", folio);
                    var errLectura = $"No se pudo leer el motivo de cancelación que capturó el ERP: {ex.Message}. No se llamó al PAC.";
                    // CancellationToken.None lets the error be recorded even when the caller's
                    // token has already fired. It reaches Errores_Timbrado with the "not sent"
                    // description.
                    await RegistrarErrorAsync(tipo, folio, errLectura, CancellationToken.None, descripcion: DescripcionNoEnviada);
                    return new ResultadoCancelacion(
                        Aceptada: false,
                        CodigoEstatus: string.Empty,
                        AcuseXml: null,
                        NoSeLlamoAlPac: true,
                        Mensaje: errLectura);
                }
            }
            var decision = ReglaMotivoCancelacionErp.Decidir(tipo, folio, capturado);
            if (!decision.Procede)
            {
                // Rechazo duro y conservador: no se llama al PAC. Se registra el error.
                await RegistrarErrorAsync(tipo, folio, decision.Error, CancellationToken.None, descripcion: DescripcionNoEnviada);
                return new ResultadoCancelacion(
                    Aceptada: false,
                    CodigoEstatus: string.Empty,
                    AcuseXml: null,
                    NoSeLlamoAlPac: true,
                    Mensaje: decision.Error);
            }
            // The captured values replace whatever motivo and folioSustituto the caller passed,
            // and are the ones sent to the PAC.
            motivo = decision.Motivo;
            folioSustituto = decision.Sustituto;
        }
        else if (motivo == "01" && folioSustituto is null)
        {
            // Same refusal as for a motivo 01 captured in the ERP: without the substitute the PAC
            // is not called (it would reject the request) and nothing is left pending.
            var errSustituto = $"Motivo 01 (con sustitución) para {tipo} {folio} sin UUID sustituto. No se llamó al PAC.";
            await RegistrarErrorAsync(tipo, folio, errSustituto, CancellationToken.None, descripcion: DescripcionNoEnviada);
            return new ResultadoCancelacion(
                Aceptada: false,
                CodigoEstatus: string.Empty,
                AcuseXml: null,
                NoSeLlamoAlPac: true,
                Mensaje: errSustituto);
        }

        // Si hay resolutor, la config se resuelve por ClaveComercial; si no, por RFC.
        var cfg = await ResolverConfiguracionAsync(rfc, tipo, folio, ct);
        if (cfg == null)
        {
            return new ResultadoCancelacion(
                Aceptada: false,
                CodigoEstatus: string.Empty,
                AcuseXml: null,
                NoSeLlamoAlPac: true,
                Mensaje: $"No hay ConfiguracionEmpresa para RFC {rfc}.");
        }

        // Both the .cer and .key bytes are required before CargadorCsd is called. This returns a
        // plain message instead of a load failure.
        if (cfg.Certificado.CerBytes == null || cfg.Certificado.KeyBytes == null)
        {
            return new ResultadoCancelacion(
                Aceptada: false,
                CodigoEstatus: string.Empty,
                AcuseXml: null,
                NoSeLlamoAlPac: true,
                Mensaje: $"El RFC {rfc} no tiene CSD cargado en BD (CerBytes/KeyBytes nulos). Migrar a fuente BD.");
        }

        _log.LogInformation(
            "Cancelando {Tipo} folio {Folio} uuid {Uuid} motivo {Motivo} usuario {Usuario}",
            tipo, folio, uuid, motivo, usuario);

        // El certificado se libera al terminar todo el uso de la solicitud.
        using var cert = CargadorCsd.Cargar(cfg.Certificado.CerBytes, cfg.Certificado.KeyBytes, cfg.Certificado.PasswordKey);

        // Sandbox/producción según el ambiente del PAC (ConfiguracionEmpresa.EnProduccion).
        var esPruebas = !cfg.EnProduccion;
        var sol = new SolicitudCancelacion(
            RfcEmisor: rfc,
            Uuid: uuid,
            Motivo: motivo,
            FolioSustitucion: folioSustituto,
            RfcReceptor: datos.RfcReceptor,
            Total: datos.Total,
            Certificado: cert,
            EsAmbientePruebas: esPruebas);

        // Fuera de sandbox se marca CancelSolicitado en el ledger ANTES del POST al PAC;
        // en sandbox se omite.
        if (!esPruebas)
        {
            try
            {
                // This runs before the POST so the ledger shows the request even if the process
                // dies mid-call. A ledger failure is only logged and does not block the
                // cancellation.
                await _ledger.MarcarCancelSolicitadoAsync(tipo, folio, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "No se pudo marcar CANCEL_SOLICITADO en ledger {Tipo} folio {Folio}", tipo, folio);
            }
        }

        // Registro en el seguimiento de cancelación (Solicitada antes del POST).
        // Solo producción y nunca para Traslado.
        Persistencia.ResultadoAltaSeguimiento? seguimientoResultado = null;
        EstadoSeguimientoCancelacion? estadoPrevioSeguimiento = null;
        bool seRegistroSolicitud = false;
        // This condition has to stay the same as the guard in DeshacerSolicitudAsync. Otherwise a
        // rollback could touch a row this call never wrote.
        if (!esPruebas && _seguimiento != null && tipo != TipoComprobante.Traslado)
        {
            try
            {
                var solicitudSeg = new SeguimientoCancelacion(
                    tipo,
                    folio,
                    uuid,
                    rfc,
                    datos.RfcReceptor,
                    datos.Total,
                    EstadoSeguimientoCancelacion.Solicitada,
                    OrigenSeguimiento.V2,
                    motivo,
                    folioSustituto,
                    idUsuario,
                    DateTime.UtcNow,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    0,
                    0,
                    null,
                    null,
                    false,
                    null,
                    0,
                    null,
                    null);
                // `true` is passed through to RegistrarSolicitudAsync. The result says whether the
                // row was created, reopened or left unchanged.
                seguimientoResultado = await _seguimiento.RegistrarSolicitudAsync(solicitudSeg, true, ct).ConfigureAwait(false);
                // The previous state is kept so a rollback can restore exactly what was there. If
                // no row existed, it stays null.
                estadoPrevioSeguimiento = seguimientoResultado.EstadoAnterior;
                // SinCambio means the tracking row was already Solicitada before this call. The
                // flag then stays false, so a later rejection leaves that earlier request
                // untouched.
                seRegistroSolicitud = seguimientoResultado.Resultado != ResultadoUpsertSeguimiento.SinCambio;
                await _seguimiento.RegistrarEventoAsync(
                    tipo, folio, "SOLICITUD",
                    seguimientoResultado.EstadoAnterior,
                    EstadoSeguimientoCancelacion.Solicitada,
                    null,
                    idUsuario,
                    seguimientoResultado.Resultado switch
                    {
                        ResultadoUpsertSeguimiento.Reabierta => $"Motivo {motivo}. Reabierta (estaba {MapeoEstadoSeguimiento.ATexto(seguimientoResultado.EstadoAnterior!.Value)}).",
                        _ => $"Motivo {motivo}.",
                    },
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure in the tracking log does not stop the cancellation. In that case
                // seRegistroSolicitud may stay false, and no rollback will run.
                _log.LogError(ex, "No se pudo registrar la solicitud de cancelación en la bitácora de seguimiento {Tipo} folio {Folio}", tipo, folio);
            }
        }

        ResultadoCancelacion resultado;
        try
        {
            resultado = await _pac.CancelarAsync(sol, cfg.Pac, ct);

            // El motivo/sustituto realmente mandado se propaga al resultado para que el
            // caller lo persista sin deducirlo otra vez.
            resultado = resultado with { MotivoEnviado = motivo, SustitutoEnviado = folioSustituto };
        }
        catch (ExcepcionPac ex)
        {
            _log.LogWarning(ex,
                "Fallo del PAC cancelando {Tipo} folio {Folio} uuid {Uuid}", tipo, folio, uuid);
            // Se registra en Errores_Timbrado para que el consumidor lo vea.
            await RegistrarErrorAsync(tipo, folio, ex.Message, CancellationToken.None);
            // Un rechazo definitivo del PAC deshace el registro Solicitada del seguimiento.
            // Un error transitorio NO deshace nada: el PAC sí pudo haber recibido la solicitud.
            if (!ex.EsTransiente)
            {
                // Only a definitive PAC rejection undoes the Solicitada record. A transient error
                // leaves it alone, because the PAC may already hold the request and a later retry
                // or query has to find it still marked as requested.
                await DeshacerSolicitudAsync(tipo, folio, estadoPrevioSeguimiento, seRegistroSolicitud,
                    idUsuario, $"El PAC rechazó la solicitud: {ex.Message}", esPruebas);
            }
            // The values after the message mark a non-transient error as definitive and a
            // transient one as retryable. Motivo and sustituto are returned as sent.
            return new ResultadoCancelacion(
                false,
                ex.CodigoErrorPac ?? string.Empty,
                $"Error al cancelar en el PAC: {ex.Message}",
                null,
                false,
                !ex.EsTransiente,
                // Propaga la clasificación: un error transitorio no debe dejar el folio
                // cobrable — el caller no persiste ni marca CANCELADO.
                ex.EsTransiente,
                false,
                motivo,
                folioSustituto);
        }

        // A denial from the PAC reaches this point without touching the ledger or tracking beyond
        // Solicitada. Only the error is recorded.
        if (!resultado.Aceptada)
        {
            // El PAC negó la cancelación (motivo inválido, fuera de ventana, etc.).
            await RegistrarErrorAsync(tipo, folio, resultado.Mensaje, CancellationToken.None);
            return resultado;
        }

        // La cancelación ya está aceptada por SAT. Las escrituras a BD son
        // persistencia del acuse, NO condiciones de éxito del PAC: si fallan,
        // se advierte en el mensaje, pero el CFDI queda Cancelado en SAT.
        if (!esPruebas)
        {
            try
            {
                // From here on, CancellationToken.None is used. The cancellation is already
                // accepted, so a caller cancelling must not stop the ledger or the acknowledgement
                // from being recorded.
                await _ledger.MarcarCanceladoAsync(tipo, folio, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exLedger)
            {
                _log.LogError(exLedger, "No se pudo marcar CANCELADO en ledger {Tipo} folio {Folio}", tipo, folio);
            }
        }
        // In sandbox, the ledger block above already did nothing, so an accepted sandbox
        // cancellation leaves no trace in the database.
        if (esPruebas)
        {
            // Sandbox: se OMITE la persistencia del acuse de cancelación.
            _log.LogInformation(
                "[sandbox] cancelación {Tipo} folio {Folio} uuid {Uuid} aceptada — persistencia del acuse OMITIDA (ambiente=SANDBOX)",
                tipo, folio, uuid);
            return resultado;
        }

        // resultado.PreviamenteCancelado: EDICOM ya tenía el CFDI cancelado. Solo se omite
        // la persistencia si la BD ya tiene el acuse; si no, se cae al flujo normal de
        // persistencia con lo que haya llegado en la respuesta.
        if (resultado.PreviamenteCancelado)
        {
            // An idempotent response from the PAC skips persistence only when the database already
            // has an acknowledgement. This keeps the original acknowledgement from being
            // overwritten, while a missing one is still stored from this response.
            var ya = await _cancelacionRepo.YaTienePersistenciaAsync(tipo, folio, CancellationToken.None)
                                           .ConfigureAwait(false);
            if (ya)
            {
                _log.LogInformation(
                    "Cancelación {Tipo} folio {Folio} uuid {Uuid} ya estaba cancelada (idempotente 202) — persistencia del acuse OMITIDA para no sobrescribir el acuse SAT original",
                    tipo, folio, uuid);
                return resultado;
            }
            _log.LogInformation(
                "Cancelación {Tipo} folio {Folio} uuid {Uuid} confirmada idempotente (202) pero BD aún no tiene el acuse — persistiendo ahora",
                tipo, folio, uuid);
        }

        try
        {
            await _cancelacionRepo.GuardarCancelacionAsync(
                tipo, folio, idUsuario, resultado.AcuseXml, motivo, folioSustituto, CancellationToken.None);
            return resultado;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "Cancelación aceptada por SAT pero falló persistencia del acuse para {Tipo} folio {Folio} uuid {Uuid}",
                tipo, folio, uuid);
            // The result stays Aceptada even when persistence fails. Only the message carries the
            // warning, because the CFDI is already cancelled.
            return resultado with
            {
                Mensaje = resultado.Mensaje
                    + $" (advertencia: no se pudo persistir el acuse en BD: {ex.Message})"
            };
        }
    }

        /// <summary>
        /// Registra un error de cancelación en Errores_Timbrado para que el consumidor lo vea
        /// (mismo mecanismo que el timbrado). Best-effort: un fallo del repositorio no tumba el flujo.
        /// </summary>
        private async Task RegistrarErrorAsync(
            TipoComprobante tipo, int folio, string mensaje, CancellationToken ct,
            string descripcion = "Error devuelto por el PAC")
        {
            try
            {
                // Código con prefijo 'X' (Cancelación) seguido del tipo de proceso
                // ('XFactura', 'XPago', 'XTraslado', 'XDocumento').
                await _registroError.RegistrarAsync(new Modelo.ErrorTimbradoDto(
                    Folio: folio,
                    TipoProceso: "X" + CodigoTipoProceso(tipo),
                    Clasificacion: descripcion,
                    Mensaje: mensaje),
                    ct).ConfigureAwait(false);
            }
            catch (Exception exRegistro)
            {
                _log.LogError(exRegistro, "No se pudo registrar error de cancelación en Errores_Timbrado {Tipo} folio {Folio}", tipo, folio);
            }
        }

        /// <summary>Descripción del error cuando la cancelación no se mandó al PAC.</summary>
        private const string DescripcionNoEnviada = "Cancelación no enviada al PAC";

        /// <summary>Código de tipo de proceso usado en Errores_Timbrado.</summary>
        private static string CodigoTipoProceso(TipoComprobante tipo)
            => tipo switch
            {
                TipoComprobante.Factura => "Factura",
                TipoComprobante.Pago => "Pago",
                TipoComprobante.Traslado => "Traslado",
                TipoComprobante.Documento => "Documento",
                _ => tipo.ToString(),
            };

        /// <summary>
        /// Deshace el registro <c>Solicitada</c> del seguimiento cuando el PAC rechaza en
        /// definitiva la solicitud. Solo aplica fuera de sandbox, con seguimiento configurado,
        /// para tipos distintos de Traslado y cuando la solicitud sí se registró. Si la reversión
        /// procede, se registra el evento de error en la bitácora. Best-effort: un fallo se
        /// registra en log y no se reintenta.
        /// </summary>
        private async Task DeshacerSolicitudAsync(
            TipoComprobante tipo,
            int folio,
            EstadoSeguimientoCancelacion? estadoPrevio,
            bool seRegistroSolicitud,
            int idUsuario,
            string mensaje,
            bool esPruebas)
        {
            // The same conditions as the registration step, plus `!seRegistroSolicitud`. Nothing
            // is undone unless this call actually wrote Solicitada.
            if (esPruebas || _seguimiento == null || tipo == TipoComprobante.Traslado || !seRegistroSolicitud)
                return;

            try
            {
                // `false` means the store chose not to revert. In that case no ERROR event is
                // logged.
                var revertido = await _seguimiento.RegistrarSolicitudRechazadaAsync(tipo, folio, estadoPrevio, mensaje, CancellationToken.None)
                    .ConfigureAwait(false);
                if (!revertido)
                    return;

                // The event goes from Solicitada back to the previous state, which may be null if
                // no row existed before.
                await _seguimiento.RegistrarEventoAsync(
                    tipo, folio, "ERROR",
                    EstadoSeguimientoCancelacion.Solicitada,
                    estadoPrevio,
                    null,
                    idUsuario,
                    mensaje,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "No se pudo deshacer en la bitácora la solicitud rechazada de {Tipo} folio {Folio}", tipo, folio);
            }
        }

        /// <summary>
        /// Obtiene del resolutor la <c>ClaveComercial</c> del CFDI y resuelve la config por
        /// ClaveComercial (<see cref="IProveedorConfiguracionEmpresa.ObtenerPorComercialAsync"/>).
        /// Si la clave no es resoluble, cae a <c>ObtenerAsync(rfc)</c>.
        /// Sin resolutor inyectado → camino por RFC.
        /// </summary>
        private async Task<Configuracion.ConfiguracionEmpresa?> ResolverConfiguracionAsync(
            string rfc, TipoComprobante tipo, int folio, CancellationToken ct)
        {
            if (_resolutor != null)
            {
                var clave = await _resolutor.ResolverClaveAsync(tipo, folio, ct);
                // A clave that is not numeric or is less than or equal to zero falls back to
                // resolution by RFC. An unusable ClaveComercial therefore still finds a config if
                // the RFC has one.
                if (int.TryParse(clave, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0)
                    return await _configs.ObtenerPorComercialAsync(id, ct);
            }
            return await _configs.ObtenerAsync(rfc, ct);
        }

        private async Task<DatosCancelacion?> ResolverAsync(
            TipoComprobante tipo,
            int folio,
            CancellationToken ct) => tipo switch
            {
                TipoComprobante.Factura => await LeerFacturaAsync(folio, ct),
                TipoComprobante.Pago => await LeerPagoAsync(folio, ct),
                TipoComprobante.Traslado => await LeerTrasladoAsync(folio, ct),
                TipoComprobante.Documento => await LeerDocumentoAsync(folio, ct),
                _ => null
            };

        private async Task<DatosCancelacion?> LeerFacturaAsync(int folio, CancellationToken ct)
        {
            // Primero la consulta directa de datos de cancelación.
            var d = await _factura.ObtenerDatosCancelacionPorFolioAsync(folio, ct);
            if (d != null)
                return new DatosCancelacion(d.RfcEmisor, d.RfcReceptor, d.Uuid, d.Total);

            // Fallback: la consulta directa no encontró nada. Mapea desde FacturaDto.
            var f = await _factura.ObtenerAsync(folio, ct);
            // When no Factura exists, the result is null, which the caller reports as a folio
            // missing from the database.
            return f == null ? null : new DatosCancelacion(
                f.Emisor.Rfc,
                f.Receptor.Rfc,
                f.UuidTimbrado ?? "",
                f.Total);
        }

        private async Task<DatosCancelacion?> LeerPagoAsync(int folio, CancellationToken ct)
        {
            // Consulta directa sobre Documentos.
            var d = await _documento.ObtenerDatosCancelacionPorFolioAsync(folio, ct);
            // Pago data is read first from Documentos, the same direct query the Documento path
            // uses.
            if (d != null)
                return new DatosCancelacion(d.RfcEmisor, d.RfcReceptor, d.Uuid, d.Total);

            // Fallback: repositorio de pagos.
            var p = await _pago.ObtenerAsync(folio, ct);
            // The Pago fallback sends a total of 0 to the PAC and to tracking.
            return p == null ? null : new DatosCancelacion(
                p.Emisor.Rfc,
                p.Receptor.Rfc,
                p.UuidTimbrado ?? "",
                0m);
        }

        private async Task<DatosCancelacion?> LeerTrasladoAsync(int folio, CancellationToken ct)
        {
            var t = await _traslado.ObtenerAsync(folio, ct);
            return t == null ? null : new DatosCancelacion(
                t.Emisor.Rfc,
                t.Receptor.Rfc,
                t.UuidTimbrado ?? "",
                t.Total);
        }

        private async Task<DatosCancelacion?> LeerDocumentoAsync(int folio, CancellationToken ct)
        {
            // Query directa para documentos, igual que el bloque Factura.
            var d = await _documento.ObtenerDatosCancelacionPorFolioAsync(folio, ct);
            if (d != null)
                return new DatosCancelacion(d.RfcEmisor, d.RfcReceptor, d.Uuid, d.Total);

            // Fallback: si la query directa no encuentra nada, intenta el repo modelado.
            var doc = await _documento.ObtenerAsync(folio, ct);
            return doc == null ? null : new DatosCancelacion(
                doc.Emisor.Rfc,
                doc.Receptor.Rfc,
                doc.UuidTimbrado ?? "",
                doc.Total);
        }

        private sealed record DatosCancelacion(
            string RfcEmisor,
            string RfcReceptor,
            string Uuid,
            decimal Total);

    }
