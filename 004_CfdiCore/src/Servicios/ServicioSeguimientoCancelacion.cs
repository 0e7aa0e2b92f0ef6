using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sat;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Implementación del seguimiento de cancelaciones. Consume la interfaz <see cref="IConsultaEstadoSat"/>
/// y delega la mutación de la bitácora al repositorio de persistencia, registrando en el histórico
/// cada transición.
/// <para>
/// <b>Resiliencia:</b> una fila que falla al consultar el SAT o al actualizar su estado se registra
/// y <b>no aborta el ciclo</b>. Cada fila vigilada ya trae su <c>RfcEmisor</c> congelado, así que un
/// mismo ciclo puede servir a varios emisores sin reconfigurar el cliente.
/// </para>
/// <para>
/// <b>Frecuencia de consulta:</b> entre consultas reales al SAT la implementación espacia
/// <see cref="EspaciadoDefault"/> (salvo que el constructor reciba otro espaciado). El espaciado se
/// aplica ANTES de cada consulta real salvo la primera (no hay nada que pausar).
/// </para>
/// </summary>
public sealed class ServicioSeguimientoCancelacion : IServicioSeguimientoCancelacion
{
    // El espaciado por defecto entre consultas reales al SAT.
    private static readonly TimeSpan EspaciadoDefault = TimeSpan.FromMilliseconds(300);

    private readonly IRepositorioSeguimientoCancelacion _bitacora;
    private readonly IConsultaEstadoSat _sat;
    private readonly IRepositorioCandidatosCancelacion _candidatos;
    private readonly OpcionesSeguimientoCancelacion _opciones;
    private readonly ILogger<ServicioSeguimientoCancelacion> _log;
    private readonly TimeSpan _espaciado;

    /// <summary>
    /// Composición de producción (DI): las opciones llegan por <c>IOptions&lt;T&gt;</c>. Sin
    /// <paramref name="espaciado"/>, el espaciado entre consultas reales al SAT queda con su default
    /// interno <see cref="EspaciadoDefault"/>.
    /// </summary>
    public ServicioSeguimientoCancelacion(
        IRepositorioSeguimientoCancelacion bitacora,
        IConsultaEstadoSat sat,
        IRepositorioCandidatosCancelacion candidatos,
        IOptions<OpcionesSeguimientoCancelacion> opciones,
        ILogger<ServicioSeguimientoCancelacion> log,
        TimeSpan? espaciado = null)
    {
        ArgumentNullException.ThrowIfNull(bitacora);
        ArgumentNullException.ThrowIfNull(sat);
        ArgumentNullException.ThrowIfNull(candidatos);
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(log);

        _bitacora = bitacora;
        _sat = sat;
        _candidatos = candidatos;
        _opciones = opciones.Value;
        _log = log;
        // A zero or negative spacing disables the pause entirely, since both loops only delay when
        // the spacing is greater than zero.
        _espaciado = espaciado ?? EspaciadoDefault;
    }

    /// <inheritdoc />
    public Task<ResumenCicloSeguimiento> EjecutarCicloAsync(
        string rfcEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos,
        CancellationToken ct = default)
        => EjecutarCicloAsync([rfcEmisor], desde, hasta, tipos, ct);

    /// <inheritdoc />
    public async Task<ResumenCicloSeguimiento> EjecutarCicloAsync(
        IReadOnlyCollection<string> rfcsEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rfcsEmisor);

        if (!_opciones.Habilitado)
        {
            _log.LogDebug("Seguimiento de cancelaciones deshabilitado; ciclo no-op.");
            // The disabled path returns an empty Pendientes list and Habilitado false, and it
            // never touches the repositories.
            return new ResumenCicloSeguimiento(0, 0, 0, 0, Array.Empty<SeguimientoCancelacion>(), Habilitado: false);
        }

        // FASE 1: adoptar, por cada emisor, las cancelaciones del ERP aún no asentadas en la bitácora.
        int adoptados = 0;
        foreach (string rfc in rfcsEmisor)
        {
            // Row failures are absorbed inside AdoptarAsync. A failure while listing one issuer's
            // candidates still propagates and ends the cycle.
            adoptados += await AdoptarAsync(rfc, desde, hasta, tipos, ct).ConfigureAwait(false);
        }

        // FASE 2: vigilar contra el SAT todas las filas pendientes de la bitácora.
        var (revisados, transiciones, fallidos, consultados) =
            await VigilarAsync(ct).ConfigureAwait(false);

        // Foto de las filas pendientes para el resumen del ciclo.
        IReadOnlyList<SeguimientoCancelacion> pendientes = await _bitacora.ListarPendientesAsync(ct).ConfigureAwait(false);

        return new ResumenCicloSeguimiento(revisados, transiciones, adoptados, fallidos, pendientes,
            Habilitado: true, Consultados: consultados);
    }

    /// <inheritdoc />
    public async Task<ResumenCicloSeguimiento> EjecutarBarridoRetroAsync(
        string rfcEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos,
        CancellationToken ct = default)
    {
        if (!_opciones.Habilitado)
        {
            _log.LogDebug("Seguimiento de cancelaciones deshabilitado; barrido retro no-op.");
            return new ResumenCicloSeguimiento(0, 0, 0, 0, Array.Empty<SeguimientoCancelacion>(), Habilitado: false);
        }

        var candidatos = await _candidatos.ListarAsentadosAsync(rfcEmisor, desde, hasta, tipos, ct).ConfigureAwait(false);

        int revisados = 0, adoptados = 0, fallidos = 0, consultados = 0;
        bool primeraConsulta = true;

        foreach (var candidato in candidatos)
        {
            // Cancellation is rethrown by every catch, so it aborts the whole sweep rather than
            // being counted as a row failure.
            ct.ThrowIfCancellationRequested();
            revisados++;

            try
            {
                // The pause runs before every real query except the first one. A query that then
                // fails still clears the flag, so the next query is spaced as well.
                if (!primeraConsulta && _espaciado > TimeSpan.Zero)
                    await Task.Delay(_espaciado, ct).ConfigureAwait(false);
                primeraConsulta = false;

                // This is counted before the call, so failed SAT queries are included in
                // Consultados as well as in Fallidos.
                consultados++;
                EstadoSatCfdi sat;
                try
                {
                    sat = await _sat.ConsultarAsync(
                        candidato.RfcEmisor, candidato.RfcReceptor, candidato.Total, candidato.Uuid, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exSat)
                {
                    // Retro query failures write nothing to the log table. They are only counted
                    // and logged.
                    fallidos++;
                    _log.LogWarning(exSat, "Barrido retro: fallo al consultar el SAT para {Tipo} {Folio}; se continúa con el siguiente.",
                        candidato.Tipo, candidato.Folio);
                    continue;
                }

                // When the SAT also reports Cancelado there is no discrepancy. Nothing is
                // registered and the row does not count as adopted.
                if (sat.Estado == EstadoSat.Cancelado)
                    continue; // el SAT también lo da por cancelado: nada que registrar.

                // The transition always starts from Solicitada, with the cancellation reported and
                // grace treated as exhausted. A retro discrepancy is therefore classified without
                // waiting any grace cycles.
                var estadoNuevo = MaquinaEstadoCancelacion.Transicionar(
                    EstadoSeguimientoCancelacion.Solicitada, sat, espejoAsentado: true, graciaAgotada: true);

                var nueva = new SeguimientoCancelacion(
                    Tipo: candidato.Tipo,
                    Folio: candidato.Folio,
                    Uuid: candidato.Uuid,
                    RfcEmisor: candidato.RfcEmisor,
                    RfcReceptor: candidato.RfcReceptor,
                    Total: candidato.Total,
                    Estado: estadoNuevo,
                    Origen: OrigenSeguimiento.Retro,
                    Motivo: null, FolioSustituto: null, UsuarioSolicito: null, SolicitadaUtc: null, PlazoLimiteUtc: null,
                    SatEstado: MapeoEstadoSat.ATexto(sat.Estado),
                    SatEstatusCancelacion: sat.EstatusCancelacion,
                    SatEsCancelable: sat.EsCancelable,
                    SatCodigoEstatus: sat.CodigoEstatus,
                    UltimaConsultaUtc: DateTime.UtcNow,
                    Consultas: 1,
                    ConsultasFallidas: 0, ConfirmadaUtc: null, UsuarioConfirmo: null, AcusePersistido: false, Nota: null);

                ResultadoAltaSeguimiento res = await _bitacora
                    .RegistrarSolicitudAsync(nueva, true, ct).ConfigureAwait(false);
                // SinCambio writes no history event and does not count toward Adoptados.
                if (res.Resultado == ResultadoUpsertSeguimiento.SinCambio)
                    continue;

                // This assumes a Reabierta result always carries EstadoAnterior. The note gets a
                // suffix only when the row was reopened.
                string sufijoRet = res.Resultado == ResultadoUpsertSeguimiento.Reabierta
                    ? $" Reabierta (estaba {MapeoEstadoSeguimiento.ATexto(res.EstadoAnterior!.Value)})."
                    : string.Empty;

                await _bitacora.RegistrarEventoAsync(
                    candidato.Tipo, candidato.Folio, evento: "SOLICITUD",
                    anterior: res.EstadoAnterior, nuevo: estadoNuevo,
                    satEstado: MapeoEstadoSat.ATexto(sat.Estado),
                    usuario: null, detalle: "Barrido retro: el ERP lo da por cancelado pero el SAT reporta " +
                           MapeoEstadoSat.ATexto(sat.Estado) +
                           (string.IsNullOrWhiteSpace(sat.EstatusCancelacion) ? "." : $" ({sat.EstatusCancelacion}).") +
                           sufijoRet,
                    ct: ct).ConfigureAwait(false);

                adoptados++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Failures here are logged but not counted in Fallidos, which counts only SAT
                // query failures.
                _log.LogError(ex, "Barrido retro: fallo al procesar {Tipo} {Folio}; se continúa con el siguiente.",
                    candidato.Tipo, candidato.Folio);
            }
        }

        // The snapshot covers every pending row in the log table, not only this issuer or date
        // range.
        IReadOnlyList<SeguimientoCancelacion> pendientes = await _bitacora.ListarPendientesAsync(ct).ConfigureAwait(false);
        // Transiciones is always 0 for the retro sweep. Its changes are reported as Adoptados.
        return new ResumenCicloSeguimiento(revisados, 0, adoptados, fallidos, pendientes, Habilitado: true, Consultados: consultados);
    }

    /// <summary>
    /// Adopta en la bitácora, como <see cref="EstadoSeguimientoCancelacion.Solicitada"/>, los
    /// comprobantes que el ERP marca cancelados en el rango y que aún no están asentados.
    /// </summary>
    private async Task<int> AdoptarAsync(
        string rfcEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos,
        CancellationToken ct)
    {
        IReadOnlyList<CandidatoCancelacion> candidatos = await _candidatos
            .ListarCanceladosErpSinAsentarAsync(rfcEmisor, desde, hasta, tipos, ct).ConfigureAwait(false);

        int adoptados = 0;
        foreach (var candidato in candidatos)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Si una pasada concurrente ya la insertó, se salta sin contarla.
                if (await _bitacora.ObtenerAsync(candidato.Tipo, candidato.Folio, ct).ConfigureAwait(false) is not null)
                    continue;

                var nueva = new SeguimientoCancelacion(
                    Tipo: candidato.Tipo,
                    Folio: candidato.Folio,
                    Uuid: candidato.Uuid,
                    RfcEmisor: candidato.RfcEmisor,
                    RfcReceptor: candidato.RfcReceptor,
                    Total: candidato.Total,
                    Estado: EstadoSeguimientoCancelacion.Solicitada,
                    Origen: OrigenSeguimiento.Adoptada,
                    Motivo: null, FolioSustituto: null, UsuarioSolicito: null, SolicitadaUtc: null, PlazoLimiteUtc: null,
                    SatEstado: null, SatEstatusCancelacion: null, SatEsCancelable: null, SatCodigoEstatus: null,
                    UltimaConsultaUtc: null, Consultas: 0, ConsultasFallidas: 0, ConfirmadaUtc: null,
                    UsuarioConfirmo: null, AcusePersistido: false, Nota: null);

                ResultadoAltaSeguimiento res = await _bitacora
                    .RegistrarSolicitudAsync(nueva, false, ct).ConfigureAwait(false);
                // A SinCambio result writes no event and is not counted.
                if (res.Resultado == ResultadoUpsertSeguimiento.SinCambio)
                    continue;

                await _bitacora.RegistrarEventoAsync(
                    candidato.Tipo, candidato.Folio, evento: "SOLICITUD",
                    anterior: res.EstadoAnterior, nuevo: EstadoSeguimientoCancelacion.Solicitada,
                    satEstado: null,
                    usuario: null, detalle: "Adoptada por discrepancia ERP vs bitácora.",
                    ct: ct).ConfigureAwait(false);

                adoptados++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Adoptar: fallo al procesar {Tipo} {Folio}; se continúa con el siguiente.",
                    candidato.Tipo, candidato.Folio);
            }
        }
        return adoptados;
    }

    private async Task<(int Revisados, int Transiciones, int Fallidos, int Consultados)> VigilarAsync(CancellationToken ct)
    {
        IReadOnlyList<SeguimientoCancelacion> bitacoraFilas = await _bitacora
            .ListarPendientesAsync(ct)
            .ConfigureAwait(false);

        int revisados = 0;
        int transiciones = 0;
        int fallidos = 0;
        int consultados = 0;
        bool primeraConsulta = true;

        foreach (var fila in bitacoraFilas)
        {
            ct.ThrowIfCancellationRequested();
            revisados++;

            try
            {
                // Rows without a full tuple are counted in Revisados but not in Consultados or
                // Transiciones. They do not trigger the pause and they get no history event.
                if (!fila.TieneTuplaConsultable)
                {
                    // Sin la tupla completa (RFCs, total, UUID) no se le puede consultar al SAT; se
                    // manda a NoEncontrada para sacarla de la vigilancia: queda en el historial como evidencia.
                    await _bitacora.ActualizarConsultaAsync(
                        fila.Tipo, fila.Folio,
                        EstadoSeguimientoCancelacion.NoEncontrada,
                        sat: null, errorConsulta: null,
                        consultoAlSat: false, ct).ConfigureAwait(false);
                    continue;
                }

                if (!primeraConsulta && _espaciado > TimeSpan.Zero)
                    await Task.Delay(_espaciado, ct).ConfigureAwait(false);
                primeraConsulta = false;

                consultados++;
                EstadoSatCfdi sat;
                try
                {
                    sat = await _sat.ConsultarAsync(
                        fila.RfcEmisor!, fila.RfcReceptor!, fila.Total!.Value, fila.Uuid!, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exSat)
                {
                    fallidos++;
                    // On failure the row keeps its current state and its query count does not
                    // increase. Failed queries therefore never consume grace cycles.
                    await _bitacora.ActualizarConsultaAsync(
                        fila.Tipo, fila.Folio, fila.Estado, sat: null, errorConsulta: exSat.Message,
                        consultoAlSat: false, ct).ConfigureAwait(false);

                    await _bitacora.RegistrarEventoAsync(
                        fila.Tipo, fila.Folio, evento: "ERROR",
                        anterior: fila.Estado, nuevo: fila.Estado,
                        satEstado: null, usuario: null, detalle: exSat.Message, ct: ct).ConfigureAwait(false);
                    continue;
                }

                // This uses the count from before the current query is recorded. For example, with
                // CiclosDeGracia 3 and Consultas 3 grace is exhausted, while with Consultas 2 it
                // is not.
                bool graciaAgotada = fila.Consultas >= _opciones.CiclosDeGracia;

                // Se relee el candidato justo antes de transicionar para usar el valor más fresco
                // de la cancelación reportada por el ERP.
                CandidatoCancelacion? candFresco = await _candidatos
                    .ObtenerPorFolioAsync(fila.Tipo, fila.Folio, ct).ConfigureAwait(false);
                // A candidate the ERP no longer returns counts as not reported cancelled.
                bool cfdiCanceladoReportado = candFresco?.CanceladoCfdi ?? false;

                var estadoNuevo = MaquinaEstadoCancelacion.Transicionar(fila.Estado, sat, cfdiCanceladoReportado, graciaAgotada);

                // Si la actualización no se aplicó, se salta la transición y los contadores, sin
                // insertar histórico.
                bool actualizada = await _bitacora.ActualizarConsultaAsync(
                    fila.Tipo, fila.Folio,
                    estadoNuevo, sat: sat, errorConsulta: null,
                    consultoAlSat: true, ct).ConfigureAwait(false);

                if (!actualizada)
                    continue;

                // Rows whose state did not change are still updated with the SAT result and the
                // query count, but they write no event and are not counted as transitions.
                if (estadoNuevo != fila.Estado)
                {
                    transiciones++;

                    // Reaching Confirmada gets its own CONFIRMACION event type. Every other change
                    // is recorded as TRANSICION with the SAT cancellation status as its note.
                    if (estadoNuevo == EstadoSeguimientoCancelacion.Confirmada)
                    {
                        await _bitacora.RegistrarEventoAsync(
                            fila.Tipo, fila.Folio, evento: "CONFIRMACION",
                            anterior: fila.Estado, nuevo: estadoNuevo,
                            satEstado: MapeoEstadoSat.ATexto(sat.Estado),
                            usuario: null, detalle: "Cierre automático del ciclo: el SAT confirmó Cancelado y el espejo del ERP ya está asentado.",
                            ct: ct).ConfigureAwait(false);
                    }
                    else
                    {
                        await _bitacora.RegistrarEventoAsync(
                            fila.Tipo, fila.Folio, evento: "TRANSICION",
                            anterior: fila.Estado, nuevo: estadoNuevo,
                            satEstado: MapeoEstadoSat.ATexto(sat.Estado),
                            usuario: null, detalle: sat.EstatusCancelacion, ct: ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Una fila que falle no debe abortar el ciclo entero: se registra y se continúa
                // con la siguiente.
                _log.LogError(ex, "Fallo al persistir el seguimiento de {Tipo} {Folio}; se continúa con la siguiente fila.",
                    fila.Tipo, fila.Folio);
            }
        }

        return (revisados, transiciones, fallidos, consultados);
    }
}
