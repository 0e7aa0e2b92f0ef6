using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Almacen;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Servicios;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Sanea el <c>CFDI_MDS.dbo.CFDI_Timbrado_Ledger</c>: revisa las filas cuyo lease venció sin
/// que se confirmara el timbrado y, si hay evidencia de que el folio sí se timbró, las marca
/// como TIMBRADO.
///
/// ## Doble evidencia, en orden
/// 1. <b>BD fiscal</b>: busca el UUID del folio en la tabla fiscal del tipo de comprobante;
///    si responde, manda sobre cualquier otra fuente.
/// 2. <b>PAC (getUUID)</b>: toma el XML pre-timbre (retén del ledger en BD o disco) y le
///    pregunta al PAC si lo conoce.
///
/// ## Doble timbrado NO se trata aquí
/// Si el folio ya está timbrado con OTRO UUID, la fila no se pisa: se reporta el conflicto y
/// se deja intacta para revisión manual.
/// </summary>
public sealed class ServicioReconciliacionLedger : IServicioReconciliacionLedger
{
    private readonly Cfdi.Core.Timbrado.ILedgerTimbrado _ledger;
    private readonly IRepositorioFactura _repoFactura;
    private readonly IRepositorioPago _repoPago;
    private readonly IRepositorioTraslado _repoTraslado;
    private readonly IRepositorioDocumento _repoDocumento;
    private readonly ILogger<ServicioReconciliacionLedger> _log;
    private readonly IRegistroErrorTimbrado _registroError;
    private readonly IPac? _pac;
    private readonly IAlmacenCfdi? _almacen;
    private readonly IProveedorConfiguracionEmpresa? _configs;
    private readonly IResolutorAmbientePac? _resolutorAmbiente;

    public ServicioReconciliacionLedger(
        Cfdi.Core.Timbrado.ILedgerTimbrado ledger,
        IRepositorioFactura repoFactura,
        IRepositorioPago repoPago,
        IRepositorioTraslado repoTraslado,
        IRepositorioDocumento repoDocumento,
        ILogger<ServicioReconciliacionLedger> log,
        IRegistroErrorTimbrado? registroError = null,
        IPac? pac = null,
        IAlmacenCfdi? almacen = null,
        IProveedorConfiguracionEmpresa? configs = null,
        IResolutorAmbientePac? resolutorAmbiente = null)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(repoFactura);
        ArgumentNullException.ThrowIfNull(repoPago);
        ArgumentNullException.ThrowIfNull(repoTraslado);
        ArgumentNullException.ThrowIfNull(repoDocumento);
        ArgumentNullException.ThrowIfNull(log);
        _ledger = ledger;
        _repoFactura = repoFactura;
        _repoPago = repoPago;
        _repoTraslado = repoTraslado;
        _repoDocumento = repoDocumento;
        _log = log;
        // Sin registro de errores se usa el registro nulo: los conflictos quedan solo en el log.
        _registroError = registroError ?? RegistroErrorTimbradoNulo.Instancia;
        // Sin PAC no hay segunda evidencia: el barrido se queda en su comportamiento conservador
        // y deja intactas las filas sin UUID en BD.
        _pac = pac;
        _almacen = almacen;
        _configs = configs;
        _resolutorAmbiente = resolutorAmbiente;
    }

    /// <summary>
    /// This overload wraps the flag in OpcionesReconciliacion with no MaxFilas set. This assumes
    /// the record's MaxFilas defaults to no cap.
    /// </summary>
    public Task<ResumenReconciliacion> EjecutarAsync(bool incluirRevision = false, CancellationToken ct = default)
        => EjecutarAsync(new OpcionesReconciliacion(incluirRevision), ct);

    public async Task<ResumenReconciliacion> EjecutarAsync(OpcionesReconciliacion opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);

        int revisados = 0, sanados = 0, pospuestos = 0, fallidos = 0, sanadosPorPac = 0;
        var filas = _ledger.ListarVencidosAsync(opciones.IncluirRevision, ct).GetAsyncEnumerator(ct);
        // The await using disposes the async enumerator even when the loop exits by the cap, by
        // cancellation or by an exception. This releases whatever ListarVencidosAsync holds open.
        await using (filas.ConfigureAwait(false))
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // Tope de lote: se revisa antes de pedir la siguiente fila.
                if (opciones.MaxFilas is int tope && revisados >= tope)
                {
                    _log.LogInformation(
                        "Reconciliación: alcanzado el tope de lote ({Tope} filas); el resto queda para la siguiente corrida", tope);
                    break;
                }

                if (!await filas.MoveNextAsync().ConfigureAwait(false))
                    break;

                var entrada = filas.Current;
                revisados++;

                try
                {
                    var uuid = await ObtenerUuidPorFolioAsync(entrada.Tipo, entrada.Folio, ct).ConfigureAwait(false);
                    var origen = "BD fiscal";

                    if (string.IsNullOrEmpty(uuid))
                    {
                        // Segunda evidencia: el PAC. Solo un UUID encontrado sana la fila; cualquier
                        // otro desenlace la deja intacta.
                        var resultado = await ConsultarPacAsync(entrada, ct).ConfigureAwait(false);
                        // Any outcome other than UuidEncontrado with a non-empty UUID counts as
                        // postponed, not failed. That includes NoEvaluable, FallaTransitoria and
                        // the unexpected errors that ConsultarPacAsync turns into NoEvaluable.
                        // fallidos only counts conflicts and exceptions thrown outside
                        // ConsultarPacAsync.
                        if (resultado.Desenlace != DesenlacePac.UuidEncontrado || string.IsNullOrEmpty(resultado.Uuid))
                        {
                            _log.LogInformation(
                                "Ledger {Tipo} {Folio}: sin UUID en la BD fiscal ni en el PAC ({Motivo}); la fila queda intacta, el timbrador la re-reclama al vencer el lease",
                                entrada.Tipo, entrada.Folio,
                                resultado.Motivo ?? "el PAC no reconoció el pre-timbre");
                            pospuestos++;
                            continue;
                        }
                        uuid = resultado.Uuid;
                        origen = "PAC (getUUID)";
                    }

                    // A true result from MarcarTimbradoAsync is handled here as a double-stamping
                    // conflict: the row already holds a different UUID and is left untouched. A
                    // false result is handled as the row having been marked TIMBRADO.
                    if (await _ledger.MarcarTimbradoAsync(entrada.Tipo, entrada.Folio, uuid, ct).ConfigureAwait(false))
                    {
                        _log.LogError(
                            "Ledger {Tipo} {Folio}: CONFLICTO doble timbrado al reconciliar (uuid {Uuid} de {Origen} distinto del ya registrado en la fila); no se pisó nada, revisar manualmente",
                            entrada.Tipo, entrada.Folio, uuid, origen);
                        fallidos++;

                        await RegistrarConflictoAsync(entrada.Tipo, entrada.Folio, uuid, origen, ct).ConfigureAwait(false);
                        continue;
                    }

                    _log.LogInformation(
                        "Ledger {Tipo} {Folio} vencido saneado a TIMBRADO (uuid {Uuid}, evidencia de {Origen})",
                        entrada.Tipo, entrada.Folio, uuid, origen);
                    sanados++;
                    // This compares against the same literal set on line 116, so sanadosPorPac
                    // counts only rows healed by the PAC. Changing either literal without the
                    // other would count every healed row as healed by the PAC.
                    if (origen != "BD fiscal")
                        sanadosPorPac++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    fallidos++;
                    _log.LogError(ex,
                        "Falla reconciliando ledger {Tipo} {Folio}; se omite esta fila y continúa el scan",
                        entrada.Tipo, entrada.Folio);
                }
            }

            return new ResumenReconciliacion(revisados, sanados, pospuestos, fallidos, sanadosPorPac);
        }
    }

    public async Task<ResultadoReconciliacionFolio> ReconciliarFolioAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        // 1) Candidata: solo entra si sigue atorada (EN_PROCESO + lease vencido). Un claim vivo
        //    o un estado distinto no es candidato.
        var entrada = await _ledger.ObtenerVencidaAsync(tipo, folio, ct).ConfigureAwait(false);
        // Manual reconciliation of a single folio goes through the same candidate check as the
        // sweep. A row with a live claim is never touched here, so it can't race the stamper that
        // holds it.
        if (entrada is null)
            return new ResultadoReconciliacionFolio(
                DesenlaceReconciliacionFolio.NoEvaluable, null,
                "el folio no está EN_PROCESO con lease vencido (claim vivo o estado distinto)");

        // 2) Prueba 1 — la tabla fiscal.
        var uuid = await ObtenerUuidPorFolioAsync(tipo, folio, ct).ConfigureAwait(false);
        var origen = "BD fiscal";

        // 3) Prueba 2 — el PAC. UuidEncontrado sana; NoEvaluable y FallaTransitoria se reportan
        //    como no evaluables y SinEvidencia como sin evidencia.
        if (string.IsNullOrEmpty(uuid))
        {
            var r = await ConsultarPacAsync(entrada, ct).ConfigureAwait(false);
            if (r.Desenlace == DesenlacePac.UuidEncontrado)
            {
                uuid = r.Uuid;
                // The sweep records "PAC (getUUID)" as the origin, while this path records "PAC".
                // Logs and conflict messages from the two paths differ in this word.
                origen = "PAC";
            }
            else
            {
                // Unlike the sweep, the single-folio path tells apart "could not ask"
                // (NoEvaluable) from "asked and the PAC said no" (SinEvidencia). A transient PAC
                // failure is reported as not evaluable, so the caller can retry.
                return r.Desenlace is DesenlacePac.NoEvaluable or DesenlacePac.FallaTransitoria
                    ? new ResultadoReconciliacionFolio(DesenlaceReconciliacionFolio.NoEvaluable, null, r.Motivo)
                    : new ResultadoReconciliacionFolio(DesenlaceReconciliacionFolio.SinEvidencia, null, r.Motivo);
            }
        }

        // 4) Sanar — el mismo marcado del barrido: ante un conflicto de doble timbrado no se
        //    pisa nada y el folio se reporta como no evaluable.
        if (await _ledger.MarcarTimbradoAsync(tipo, folio, uuid, ct).ConfigureAwait(false))
        {
            _log.LogError(
                "Ledger {Tipo} {Folio}: CONFLICTO doble timbrado al reconciliar en línea (uuid {Uuid} de {Origen} distinto del ya registrado en la fila); no se pisó nada, revisar manualmente",
                tipo, folio, uuid, origen);
            return new ResultadoReconciliacionFolio(
                DesenlaceReconciliacionFolio.NoEvaluable, null,
                "conflicto de doble timbrado al sanar el ledger; revisar manualmente");
        }

        _log.LogInformation(
            "Ledger {Tipo} {Folio} saneado a TIMBRADO en línea (uuid {Uuid}, evidencia de {Origen})",
            tipo, folio, uuid, origen);
        return new ResultadoReconciliacionFolio(DesenlaceReconciliacionFolio.Sanado, uuid, null);
    }

    /// <summary>
    /// Segunda evidencia: le pregunta al PAC (getUUID) si conoce el pre-timbre del folio. Solo
    /// corre cuando la tabla fiscal no ubicó el UUID — el orden es tabla primero, PAC después.
    /// </summary>
    private async Task<ResultadoConsultaPac> ConsultarPacAsync(EntradaLedgerVencida entrada, CancellationToken ct)
    {
        // All four collaborators are optional in the constructor. If any one of them is missing,
        // the PAC check is skipped as SinEvidencia, never as an error.
        if (_pac is null || _almacen is null || _configs is null || _resolutorAmbiente is null)
            return new ResultadoConsultaPac(DesenlacePac.SinEvidencia, null, "esta instalación no tiene armada la consulta al PAC");

        if (string.IsNullOrWhiteSpace(entrada.RfcEmisor))
        {
            _log.LogDebug("Ledger {Tipo} {Folio} sin rfc_emisor; no se consulta al PAC", entrada.Tipo, entrada.Folio);
            return new ResultadoConsultaPac(DesenlacePac.SinEvidencia, null, "la fila del ledger no trae RFC emisor");
        }

        try
        {
            // El ambiente se resuelve en Auto según la configuración del emisor; si resulta
            // SANDBOX no se consulta, porque las filas del ledger son de producción.
            var cfg = await _configs.ObtenerAsync(entrada.RfcEmisor, ct).ConfigureAwait(false);
            if (cfg is null)
            {
                _log.LogDebug(
                    "Sin ConfiguracionEmpresa para RFC {Rfc}; no se consulta al PAC por {Tipo} {Folio}",
                    entrada.RfcEmisor, entrada.Tipo, entrada.Folio);
                return new ResultadoConsultaPac(DesenlacePac.SinEvidencia, null, "sin configuración del emisor para el RFC " + entrada.RfcEmisor);
            }

            // The environment is resolved with Auto, so the sandbox/production choice follows the
            // issuer's EnProduccion setting. Ledger rows are production rows, and asking the
            // sandbox could only answer "unknown", so that case is reported as NoEvaluable rather
            // than SinEvidencia.
            if (_resolutorAmbiente.EsAmbientePruebas(cfg.EnProduccion, Cfdi.Core.Pac.AmbientePacSolicitado.Auto))
            {
                _log.LogInformation(
                    "Ambiente resuelto SANDBOX para {Tipo} {Folio} (RFC {Rfc}); se omite la consulta al PAC (las filas del ledger son de producción y el sandbox no las conoce)",
                    entrada.Tipo, entrada.Folio, entrada.RfcEmisor);
                return new ResultadoConsultaPac(DesenlacePac.NoEvaluable, null,
                    "el ambiente resuelto es SANDBOX y las filas del ledger son de producción; corra el barrido con el gate de producción encendido");
            }

            // Con migaja de envío se lee primero el retén en la BD y luego el disco; sin migaja,
            // primero el disco y al final el retén en la BD.
            byte[]? preTimbre = null;
            // When a send breadcrumb exists, the copy retained in the database is preferred. When
            // there is no breadcrumb, the local disk is tried first and the database last. Either
            // way, each source is read at most once, and an empty array counts as missing.
            if (entrada.EnvioIniciado is not null)
            {
                var guardado = await _ledger.LeerPreTimbreAsync(entrada.Tipo, entrada.Folio, ct).ConfigureAwait(false);
                if (guardado?.Xml is { Length: > 0 })
                {
                    preTimbre = guardado.Xml;
                    _log.LogInformation("Ledger {Tipo} {Folio}: pre-timbre tomado del retén de la BD del cliente", entrada.Tipo, entrada.Folio);
                }
            }
            if (preTimbre is null || preTimbre.Length == 0)
                preTimbre = await _almacen.LeerPreTimbreAsync(entrada.RfcEmisor, entrada.Tipo, entrada.Folio, ct).ConfigureAwait(false);
            // This condition is the mirror of line 261. The database copy is only read here when
            // it was not already read above.
            if ((preTimbre is null || preTimbre.Length == 0) && entrada.EnvioIniciado is null)
            {
                var guardado = await _ledger.LeerPreTimbreAsync(entrada.Tipo, entrada.Folio, ct).ConfigureAwait(false);
                if (guardado?.Xml is { Length: > 0 })
                {
                    preTimbre = guardado.Xml;
                    _log.LogInformation("Ledger {Tipo} {Folio}: pre-timbre tomado del retén de la BD (fila sin migaja de envío)", entrada.Tipo, entrada.Folio);
                }
            }
            // The pre-stamp XML may live only on the station that attempted the folio. The reason
            // names both this machine and the recorded owner, so an operator can rerun the check
            // where the file is.
            if (preTimbre is null || preTimbre.Length == 0)
            {
                _log.LogInformation(
                    "Sin XML pre-timbre en {Maquina} para {Tipo} {Folio} (RFC {Rfc}); el folio lo intentó {Duenio}",
                    Environment.MachineName, entrada.Tipo, entrada.Folio, entrada.RfcEmisor,
                    entrada.Duenio ?? "(dueño desconocido)");
                // El motivo nombra la máquina revisada y la estación que intentó el folio.
                return new ResultadoConsultaPac(DesenlacePac.NoEvaluable, null,
                    $"no hay XML pre-timbre en el retén de la BD ni en el disco de {Environment.MachineName}; " +
                    $"el folio lo intentó {entrada.Duenio ?? "una estación desconocida"}");
            }

            // The PAC is asked only with the issuer's own configured PAC. An empty or null answer
            // means the PAC does not know this pre-stamp, and the row stays untouched.
            var uuidEncontrado = await _pac.ConsultarUuidTimbradoAsync(preTimbre, cfg.Pac, false, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(uuidEncontrado))
            {
                _log.LogInformation("El PAC no reconoce el pre-timbre de {Tipo} {Folio}; la fila queda intacta", entrada.Tipo, entrada.Folio);
                return new ResultadoConsultaPac(DesenlacePac.SinEvidencia, null, "el PAC no reconoció el pre-timbre");
            }

            return new ResultadoConsultaPac(DesenlacePac.UuidEncontrado, uuidEncontrado);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Cfdi.Core.Pac.ExcepcionPac ex) when (ex.EsTransiente)
        {
            // Falla transitoria del PAC: no se pudo preguntar, pero la fila sigue candidata y el
            // próximo pase lo reintenta.
            _log.LogWarning(ex, "Falla TRANSITORIA consultando al PAC por {Tipo} {Folio}; se pospone para el siguiente pase", entrada.Tipo, entrada.Folio);
            return new ResultadoConsultaPac(DesenlacePac.FallaTransitoria, null, "el PAC no pudo responder (falla transitoria)");
        }
        catch (Exception ex)
        {
            // Cualquier otra falla: nunca se inventa un UUID ni se toca la fila.
            _log.LogWarning(ex, "Falla consultando al PAC por {Tipo} {Folio}; no se pudo comprobar nada, la fila queda pendiente", entrada.Tipo, entrada.Folio);
            // The exception message goes into the reason returned to the caller. Nothing is
            // written to the ledger row.
            return Fallo("el PAC no pudo comprobar el comprobante: " + ex.Message);
        }
    }

    /// <summary>
    /// Registra el conflicto de doble timbrado en la traza de errores de timbrado.
    /// Best effort: una falla al registrar se anota en el log y no detiene el barrido.
    /// </summary>
    private async Task RegistrarConflictoAsync(TipoComprobante tipo, int folio, string uuidEncontrado, string origen, CancellationToken ct)
    {
        try
        {
            // The message points the operator at both UUIDs: the one found here and the one
            // already in the ledger row. Only a person can decide which one is the duplicate.
            await _registroError.RegistrarAsync(
                new ErrorTimbradoDto(
                    Folio: folio,
                    TipoProceso: TipoProcesoErrores.Texto(tipo),
                    Clasificacion: "Conflicto Doble Timbrado",
                    Mensaje: $"Folio {folio.ToString("N0", CultureInfo.InvariantCulture)}: " +
                        $"el ledger ya registra un UUID distinto del encontrado en {origen} " +
                        $"({uuidEncontrado}); posible CFDI duplicado ante el SAT. No se tocó nada. " +
                        "El otro UUID está en la fila del ledger " +
                        "(CFDI_MDS.dbo.CFDI_Timbrado_Ledger, columna uuid) y puede estar también " +
                        "en la fila fiscal del comprobante. Verifique los dos en el portal del " +
                        "SAT (Consulta CFDI) y, si ambos están vigentes, cancele el duplicado " +
                        "con motivo 02."),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failure to record the conflict is only logged. The conflict has already been
            // logged as an error and counted, so the sweep goes on.
            _log.LogError(ex, "No se pudo registrar en Errores_Timbrado el conflicto de doble timbrado de {Tipo} {Folio}", tipo, folio);
        }
    }

    /// <summary>
    /// UUID del folio en la BD fiscal, según el tipo de comprobante.
    /// </summary>
    private Task<string?> ObtenerUuidPorFolioAsync(TipoComprobante tipo, int folio, CancellationToken ct)
        => tipo switch
        {
            TipoComprobante.Factura => _repoFactura.ObtenerUuidPorFolioAsync(folio, ct),
            TipoComprobante.Pago => _repoPago.ObtenerUuidPorFolioAsync(folio, ct),
            TipoComprobante.Traslado => _repoTraslado.ObtenerUuidPorFolioAsync(folio, ct),
            TipoComprobante.Documento => _repoDocumento.ObtenerUuidPorFolioAsync(folio, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado."),
        };

    /// <summary>Desenlace de la consulta al PAC sobre la fila del ledger, con su motivo.</summary>
    private readonly record struct ResultadoConsultaPac(DesenlacePac Desenlace, string? Uuid, string? Motivo = null);

    /// <summary>Resultado no evaluable, con su motivo.</summary>
    private static ResultadoConsultaPac Fallo(string motivo) => new(DesenlacePac.NoEvaluable, null, motivo);

    /// <summary>Lo que el PAC contestó sobre el pre-timbre del folio.</summary>
    private enum DesenlacePac
    {
        /// <summary>El PAC no conoce el pre-timbre, o no hay PAC, configuración o RFC con que preguntarle: la fila se queda intacta.</summary>
        SinEvidencia,
        /// <summary>No fue posible evaluar (ambiente SANDBOX, sin XML pre-timbre o error inesperado): se reporta, no se inventa nada.</summary>
        NoEvaluable,
        /// <summary>Falla transitoria del PAC: se pospone, la fila sigue candidata para el próximo pase.</summary>
        FallaTransitoria,
        /// <summary>El PAC devolvió el UUID del comprobante: se sanea la fila.</summary>
        UuidEncontrado,
    }
}
