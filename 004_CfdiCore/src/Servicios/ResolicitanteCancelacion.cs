using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sat;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

/// <summary>
/// La re-solicitud de una cancelación desde la vista de casos, sin esperar al monitoreo: vuelve a pedir
/// la cancelación ante el SAT de un comprobante cuyo trámite quedó sin noticia, con el motivo que se
/// indique.
/// </summary>
/// <remarks>
/// La mecánica: releer el comprobante, consultar al SAT antes de pedir, decidir con
/// <see cref="ReglaResolicitudCancelacion"/>, pedir al PAC con el motivo indicado y asentar la noticia en
/// la bitácora. Acá el caso vuelve a <c>Solicitada</c> y la máquina de estados sigue mirándolo en el
/// recorrido del ciclo, no se cierra desde acá.
/// </remarks>
public sealed class ResolicitanteCancelacion : IResolicitanteCancelacion
{
    /// <summary>
    /// The tracking log. Every write to it goes through EscribirBestEffortAsync, so a failed write
    /// never changes the result returned.
    /// </summary>
    private readonly IRepositorioSeguimientoCancelacion _bitacora;
    private readonly IRepositorioCandidatosCancelacion _candidatos;
    private readonly IConsultaEstadoSat _sat;
    private readonly IFachadaTimbrado _fachada;
    private readonly OpcionesSeguimientoCancelacion _opciones;
    private readonly ILogger<ResolicitanteCancelacion> _log;

    /// <exception cref="ArgumentNullException">Falta alguna dependencia.</exception>
    public ResolicitanteCancelacion(
        IRepositorioSeguimientoCancelacion bitacora,
        IRepositorioCandidatosCancelacion candidatos,
        IConsultaEstadoSat sat,
        IFachadaTimbrado fachada,
        IOptions<OpcionesSeguimientoCancelacion> opciones,
        ILogger<ResolicitanteCancelacion> log)
    {
        ArgumentNullException.ThrowIfNull(bitacora);
        ArgumentNullException.ThrowIfNull(candidatos);
        ArgumentNullException.ThrowIfNull(sat);
        ArgumentNullException.ThrowIfNull(fachada);
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(log);

        _bitacora = bitacora;
        _candidatos = candidatos;
        _sat = sat;
        _fachada = fachada;
        _opciones = opciones.Value;
        _log = log;
    }

    public async Task<ResultadoResolicitud> ResolicitarAsync(
        Cfdi.Core.Modelo.TipoComprobante tipo,
        int folio,
        int usuario,
        string motivo,
        string? uuidSustituto,
        CancellationToken ct = default,
        bool cortarSiHayTramiteVivo = false)
    {
        _log.LogInformation(
            "Resolicitante: re-solicitud de cancelación de {Tipo} {Folio} por usuario {Usuario}, motivo {Motivo}.",
            tipo, folio, usuario, motivo);

        // Without a log row there is no stored state to decide from, so nothing is queried or
        // sent.
        SeguimientoCancelacion? fila = await _bitacora.ObtenerAsync(tipo, folio, ct).ConfigureAwait(false);
        if (fila is null)
        {
            return new ResultadoResolicitud(false,
                "Este comprobante no está en la bitácora de cancelaciones; actualice la lista e intente de nuevo.",
                null, false);
        }

        // Antes que el SAT: si el estado guardado o los datos no alcanzan, no hay para qué pegarle al SAT
        // y dejarle una entrada de bitácora a un intento que igual ya quedó de antemano sin salida.
        DecisionResolicitud previa = ReglaResolicitudCancelacion.DecidirSinConsultar(
            fila.Estado, fila.Uuid, fila.RfcEmisor, fila.RfcReceptor, fila.Total);
        // Returns before any network call or log write, so a request with no way forward leaves no
        // trace in the log.
        if (!previa.Procede)
        {
            return new ResultadoResolicitud(false, previa.Explicacion, fila.Estado, false);
        }

        CandidatoCancelacion candidato;
        EstadoSatCfdi satEnVivo;
        try
        {
            // The invoice data is re-read from the candidates source for the live query, not taken
            // from the log row; those log-row values are still what the rule validates.
            CandidatoCancelacion? releido = await _candidatos.ObtenerPorFolioAsync(tipo, folio, ct)
                .ConfigureAwait(false);
            if (releido is null)
            {
                return new ResultadoResolicitud(false, "No fue posible releer los datos del comprobante " +
                    "timbrado para consultarlo en el SAT; sin esa verificación no se vuelve a pedir la cancelación.",
                    fila.Estado, false);
            }

            candidato = releido;
            satEnVivo = await _sat.ConsultarAsync(candidato.RfcEmisor, candidato.RfcReceptor,
                candidato.Total, candidato.Uuid, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it never turns into a "SAT unavailable" message.
            throw;
        }
        catch (Exception ex)
        {
            // Con el SAT caído se aborta sin tocar el PAC ni la bitácora, y el usuario recibe el motivo.
            _log.LogWarning(ex, "Resolicitante: falló la consulta al SAT de {Tipo} {Folio}; no se llama al PAC.", tipo, folio);
            // The fourth argument is true on this path, unlike the earlier rule refusals.
            return new ResultadoResolicitud(false,
                $"No se pudo consultar el estado del comprobante en el SAT ({ex.Message}); no se volvió a pedir la cancelación.", fila.Estado, true);
        }

        // La consulta recién hecha se suma a la cuenta para decidir si se agotaron los ciclos de gracia.
        EstadoSeguimientoCancelacion estadoNuevo = MaquinaEstadoCancelacion.Transicionar(
            fila.Estado, satEnVivo, candidato.CanceladoCfdi,
            fila.Consultas + 1 >= _opciones.CiclosDeGracia);

        // The query is recorded before deciding, so it counts toward the grace cycles even when
        // the resubmission is refused afterwards.
        await EscribirBestEffortAsync(() => _bitacora.ActualizarConsultaAsync(
                tipo, folio, estadoNuevo, satEnVivo, null, consultoAlSat: true, ct),
            "asentar la consulta al SAT", tipo, folio, ct).ConfigureAwait(false);

        // The rule gets the state as it was before this query, not estadoNuevo, so the transition
        // just computed does not block the resubmission.
        DecisionResolicitud decision = ReglaResolicitudCancelacion.Decidir(
            fila.Estado, satEnVivo, fila.Uuid, fila.RfcEmisor, fila.RfcReceptor, fila.Total);
        if (!decision.Procede)
        {
            return new ResultadoResolicitud(false, decision.Explicacion, estadoNuevo, false);
        }

        // In-progress is already checked by Decidir, which still proceeds. This opt-in flag turns
        // that reservation into a hard stop before the provider is called.
        if (cortarSiHayTramiteVivo && ReglaResolicitudCancelacion.HayTramiteVivo(satEnVivo))
        {
            // Quien llama puede pedir que no se duplique un trámite que el SAT ya tiene en proceso.
            return new ResultadoResolicitud(false,
                "El SAT ya tiene una solicitud de cancelación en proceso para este comprobante; no se volvió " +
                "a enviar al PAC para no duplicar el trámite.",
                EstadoSeguimientoCancelacion.EnProceso, false);
        }

        ResultadoFachadaCancelacion resultadoPac;
        try
        {
            // The user id is passed as text; the facade takes a string.
            resultadoPac = await _fachada.CancelarAsync(tipo, folio,
                usuario.ToString(), motivo, uuidSustituto, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ArgumentException ex)
        {
            // La fachada rechaza datos inválidos (sustituto mal formado o similar): el usuario recibe una
            // explicación en vez de un error inesperado.
            string mensajeArgumento = $"El PAC rechazó los datos de la cancelación: {ex.Message}";
            // The logged event keeps the previous state for both before and after, because the
            // provider accepted nothing.
            await RegistrarEventoAsync(tipo, folio, fila.Estado, fila.Estado, usuario, satEnVivo,
                mensajeArgumento, ct).ConfigureAwait(false);
            return new ResultadoResolicitud(false, mensajeArgumento, estadoNuevo, false);
        }

        if (resultadoPac.NoSeLlamoAlPac)
        {
            string mensajeSinLlamar = $"No se envió al PAC: {resultadoPac.Mensaje}";
            await RegistrarEventoAsync(tipo, folio, fila.Estado, fila.Estado, usuario, satEnVivo,
                mensajeSinLlamar, ct).ConfigureAwait(false);
            // Only this result sets NoEnviada, so callers can tell "not sent" apart from
            // "sent and refused".
            return new ResultadoResolicitud(false, mensajeSinLlamar, fila.Estado, true, NoEnviada: true);
        }

        if (resultadoPac.RechazoDefinitivo)
        {
            string detalleRechazo = $"El PAC rechazó la re-solicitud: {resultadoPac.Mensaje}";
            await RegistrarEventoAsync(tipo, folio, fila.Estado, fila.Estado, usuario, satEnVivo,
                detalleRechazo, ct).ConfigureAwait(false);
            // The user gets the provider's raw message, while the log keeps it with a prefix.
            return new ResultadoResolicitud(false, resultadoPac.Mensaje, estadoNuevo, true);
        }

        if (resultadoPac.FalloTransiente)
        {
            // Con fallo transiente NO se asume el rechazo: la petición pudo haber entrado, así que la
            // solicitud se deja registrada y se avisa que convendría consultar el estado en el SAT.
            string detalleAmbiguo = $"No se pudo confirmar si el PAC recibió la petición: " +
                $"{resultadoPac.Mensaje} La solicitud queda registrada; consulte el estado en el SAT antes de " +
                $"volver a pedirla, para no duplicar un trámite que sí haya entrado.";
            // The event records Solicitada even though success is unknown, so monitoring keeps
            // watching a request that may have gone through.
            await RegistrarEventoAsync(tipo, folio, fila.Estado, EstadoSeguimientoCancelacion.Solicitada,
                usuario, satEnVivo, detalleAmbiguo, ct).ConfigureAwait(false);
            return new ResultadoResolicitud(false, detalleAmbiguo,
                EstadoSeguimientoCancelacion.Solicitada, true);
        }

        // Lo que se deja asentado: qué se mandó al PAC, qué decía el SAT en ese momento y la respuesta
        // de la solicitud, para tener la trazabilidad completa en la bitácora.
        string complemento = string.IsNullOrWhiteSpace(uuidSustituto) ? ")" : $", sustituto {uuidSustituto})";
        // Example without a substitute: "(motivo 02). SAT antes de pedirla: <texto>." followed by
        // the provider's answer. With one, ", sustituto <uuid>)" closes the parenthesis.
        string detalle = $"Re-solicitud enviada al PAC (motivo {motivo}{complemento}. SAT antes de pedirla: " +
            MapeoEstadoSat.ATexto(satEnVivo.Estado) + (string.IsNullOrWhiteSpace(satEnVivo.EstatusCancelacion)
                ? "." : $" · {satEnVivo.EstatusCancelacion}.") + $" Respuesta del PAC: {resultadoPac.Mensaje}";
        await RegistrarEventoAsync(tipo, folio, fila.Estado, EstadoSeguimientoCancelacion.Solicitada,
            usuario, satEnVivo, detalle, ct).ConfigureAwait(false);

        return new ResultadoResolicitud(true,
            "Cancelación vuelta a pedir. El SAT no la asienta al instante: quedará en seguimiento hasta que " +
            "responda, y entonces podrá confirmarse el cierre.",
            EstadoSeguimientoCancelacion.Solicitada, false);
    }

    /// <summary>La evidencia de lo que se intentó: una fila de bitácora que no se pudo asentar no impide el intento.</summary>
    private Task RegistrarEventoAsync(Cfdi.Core.Modelo.TipoComprobante tipo, int folio, EstadoSeguimientoCancelacion anterior,
        EstadoSeguimientoCancelacion nuevo, int usuario, EstadoSatCfdi sat, string? detalle, CancellationToken ct)
        => EscribirBestEffortAsync(() => _bitacora.RegistrarEventoAsync(tipo, folio, "RESOLICITUD",
                anterior, nuevo, MapeoEstadoSat.ATexto(sat.Estado), usuario, detalle, ct),
            "registrar el evento RESOLICITUD", tipo, folio, ct);

    /// <summary>
    /// Escritura en la bitácora como best-effort: una fila de historial que no se pudo asentar se
    /// registra en el log y no interrumpe la operación. Así, un fallo pasajero de SQL después de que el
    /// PAC ya recibió la re-solicitud no convierte un intento exitoso en un error.
    /// </summary>
    private async Task EscribirBestEffortAsync(Func<Task> escritura, string queSeIntentaba,
        Cfdi.Core.Modelo.TipoComprobante tipo, int folio, CancellationToken ct)
    {
        // A failed write is only logged, so a provider call that already went through is never
        // reported as a failure.
        try
        {
            await escritura().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates, even from a best-effort write.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Resolicitante: no se pudo {Que} de {Tipo} {Folio}.", queSeIntentaba, tipo, folio);
        }
    }
}
