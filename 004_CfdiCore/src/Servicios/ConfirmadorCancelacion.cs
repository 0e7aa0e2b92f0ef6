/*
 * Closes a tracked cancellation in a fixed order: read the bitácora row and require Confirmable,
 * reread the stamped comprobante, query the SAT, and only when the SAT says Cancelado call the
 * fachada for the acuse. Every exit before the fachada call returns a ResultadoConfirmacion
 * without reaching the PAC. A SAT state other than Cancelado is fed to MaquinaEstadoCancelacion
 * and written back to the row. A refused acuse leaves the row Confirmable with one more failed
 * confirmation; an accepted one closes it Confirmada, and both outcomes log a CONFIRMACION event.
 */
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sat;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Cierra una cancelación que la bitácora tiene <c>Confirmable</c> (el SAT ya la reporta
/// cancelada): trae el acuse del PAC y lo asienta en el ERP, y deja la fila <c>Confirmada</c>.
/// </summary>
/// <remarks>
/// Hermano de <see cref="ResolicitanteCancelacion"/>: relee el comprobante y consulta al SAT antes
/// de tocar el PAC, pero, a diferencia de él, sí captura el acuse. El PAC responde a una
/// cancelación ya asentada con su acuse (cancelación idempotente), y la fachada lo guarda en el ERP.
/// Un intento que no cierra suma una confirmación fallida, la cuenta que habilita el abandono.
/// </remarks>
public sealed class ConfirmadorCancelacion : IConfirmadorCancelacion
{
    private readonly IRepositorioSeguimientoCancelacion _bitacora;
    private readonly IRepositorioCandidatosCancelacion _candidatos;
    private readonly IConsultaEstadoSat _sat;
    private readonly IFachadaTimbrado _fachada;
    private readonly OpcionesSeguimientoCancelacion _opciones;
    private readonly ILogger<ConfirmadorCancelacion> _log;

    /// <exception cref="ArgumentNullException">Falta alguna dependencia.</exception>
    public ConfirmadorCancelacion(
        IRepositorioSeguimientoCancelacion bitacora,
        IRepositorioCandidatosCancelacion candidatos,
        IConsultaEstadoSat sat,
        IFachadaTimbrado fachada,
        IOptions<OpcionesSeguimientoCancelacion> opciones,
        ILogger<ConfirmadorCancelacion> log)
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
        // IOptions.Value is read once here, so the instance keeps the CiclosDeGracia it saw at
        // construction.
        _opciones = opciones.Value;
        _log = log;
    }

    public async Task<ResultadoConfirmacion> ConfirmarAsync(
        TipoComprobante tipo, int folio, int usuario, string motivo, CancellationToken ct = default)
    {
        _log.LogInformation("Confirmador: cierre de la cancelación de {Tipo} {Folio} por usuario {Usuario}, motivo {Motivo}.",
            tipo, folio, usuario, motivo);

        // A missing row gives EstadoFinal null, the only result with no tracking state.
        SeguimientoCancelacion? fila = await _bitacora.ObtenerAsync(tipo, folio, ct).ConfigureAwait(false);
        if (fila is null)
        {
            return new ResultadoConfirmacion(false,
                "Este comprobante no está en la bitácora de cancelaciones; actualice la lista e intente de nuevo.", null);
        }
        // Every state but Confirmable is refused without touching the SAT or the PAC, and the
        // current state is reported back.
        if (fila.Estado != EstadoSeguimientoCancelacion.Confirmable)
        {
            return new ResultadoConfirmacion(false,
                $"Solo se confirma una cancelación Confirmable; la bitácora la tiene {MapeoEstadoSeguimiento.ATexto(fila.Estado)}.", fila.Estado);
        }

        EstadoSatCfdi sat;
        CandidatoCancelacion? candidato;
        // This try covers the candidate read as well as the SAT query, so a repository exception
        // also lands in the generic catch and is reported as a systemic SAT failure.
        try
        {
            candidato = await _candidatos.ObtenerPorFolioAsync(tipo, folio, ct).ConfigureAwait(false);
            // Without the candidate there is no RfcEmisor, RfcReceptor, Total or Uuid to query the
            // SAT with.
            if (candidato is null)
            {
                return new ResultadoConfirmacion(false,
                    "No fue posible releer los datos del comprobante timbrado para consultarlo en el SAT.", fila.Estado);
            }
            sat = await _sat.ConsultarAsync(candidato.RfcEmisor, candidato.RfcReceptor, candidato.Total, candidato.Uuid, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a caller's cancel is not reported as a SAT failure.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Confirmador: falló la consulta al SAT de {Tipo} {Folio}; no se llama al PAC.", tipo, folio);
            return new ResultadoConfirmacion(false,
                $"No se pudo consultar el estado del comprobante en el SAT ({ex.Message}); no se confirmó.", fila.Estado, FalloSistemico: true);
        }

        // Only the SAT's Cancelado makes the acuse final; anything else goes back to the state machine.
        if (sat.Estado != EstadoSat.Cancelado)
        {
            // The grace flag counts this query: with Consultas 2 and CiclosDeGracia 3, 2 + 1 >= 3
            // gives true; with Consultas 1 it gives false.
            var estado = MaquinaEstadoCancelacion.Transicionar(fila.Estado, sat, candidato.CanceladoCfdi,
                fila.Consultas + 1 >= _opciones.CiclosDeGracia);
            // The row takes the state the machine chose, which may differ from Confirmable, and
            // that state is returned.
            await _bitacora.ActualizarConsultaAsync(tipo, folio, estado, sat, null, consultoAlSat: true, ct).ConfigureAwait(false);
            return new ResultadoConfirmacion(false,
                $"El SAT reporta el comprobante {MapeoEstadoSat.ATexto(sat.Estado)}; no se confirmó.", estado);
        }

        // The user id goes to the fachada as text, and the substitute folio stored on the row is
        // passed along.
        ResultadoFachadaCancelacion acuse = await _fachada
            .CancelarAsync(tipo, folio, usuario.ToString(), motivo, fila.FolioSustituto, ct).ConfigureAwait(false);
        if (!acuse.Aceptada)
        {
            // The row stays Confirmable; only the failed-confirmation count moves.
            await _bitacora.RegistrarIntentoConfirmacionFallidoAsync(tipo, folio, ct).ConfigureAwait(false);
            await RegistrarEventoAsync(tipo, folio, EstadoSeguimientoCancelacion.Confirmable, usuario, sat,
                $"No se obtuvo el acuse: {acuse.Mensaje}", ct).ConfigureAwait(false);
            // FalloTransiente and NoSeLlamoAlPac become FalloSistemico and NoEnviada, so the
            // caller can tell a transient or unsent attempt from a refusal.
            return new ResultadoConfirmacion(false, $"No se obtuvo el acuse del PAC: {acuse.Mensaje}", fila.Estado,
                FalloSistemico: acuse.FalloTransiente, NoEnviada: acuse.NoSeLlamoAlPac);
        }

        // The row closes Confirmada even when the acuse text is empty; the flag only records
        // whether an acuse came back.
        bool acusePersistido = !string.IsNullOrEmpty(acuse.AcuseXmlBase64);
        await _bitacora.CerrarConfirmadaAsync(tipo, folio, usuario, acusePersistido, ct).ConfigureAwait(false);
        await RegistrarEventoAsync(tipo, folio, EstadoSeguimientoCancelacion.Confirmada, usuario, sat,
            $"Acuse asentado en el ERP (estatus {acuse.CodigoEstatus}). {acuse.Mensaje}", ct).ConfigureAwait(false);
        return new ResultadoConfirmacion(true,
            "Cancelación confirmada: el acuse quedó asentado en el ERP.", EstadoSeguimientoCancelacion.Confirmada);
    }

    /// <summary>
    /// Every event records Confirmable as its from-state, the only state this service acts on, plus
    /// the SAT state as text.
    /// </summary>
    private Task RegistrarEventoAsync(TipoComprobante tipo, int folio, EstadoSeguimientoCancelacion nuevo,
        int usuario, EstadoSatCfdi sat, string detalle, CancellationToken ct)
        => _bitacora.RegistrarEventoAsync(tipo, folio, "CONFIRMACION", EstadoSeguimientoCancelacion.Confirmable, nuevo,
            MapeoEstadoSat.ATexto(sat.Estado), usuario, detalle, ct);
}
