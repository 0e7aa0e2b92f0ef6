/*
 * Keeps one cancellation-tracking row per type and folio and records its transitions. These
 * include registering a request, optionally reopening it, listing pending rows, updating a row
 * after an SAT query and closing it as confirmed. It also records failed confirmations,
 * abandonment, rejected requests and a free-form event log. Most transition methods return a bool.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Sat;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioSeguimientoCancelacion
{
    Task<ResultadoAltaSeguimiento> RegistrarSolicitudAsync(SeguimientoCancelacion fila, bool reabrir = false, CancellationToken ct = default);
    Task<IReadOnlyList<SeguimientoCancelacion>> ListarPendientesAsync(CancellationToken ct = default);
    Task<SeguimientoCancelacion?> ObtenerAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    /// <summary>
    /// consultoAlSat defaults to true, and errorConsulta carries query error text when there is
    /// any.
    /// </summary>
    Task<bool> ActualizarConsultaAsync(TipoComprobante tipo, int folio, EstadoSeguimientoCancelacion estadoNuevo,
        EstadoSatCfdi sat, string? errorConsulta, bool consultoAlSat = true, CancellationToken ct = default);
    Task<bool> CerrarConfirmadaAsync(TipoComprobante tipo, int folio, int? usuarioConfirmo, bool acusePersistido, CancellationToken ct = default);
    Task RegistrarIntentoConfirmacionFallidoAsync(TipoComprobante tipo, int folio, CancellationToken ct = default);
    Task<bool> AbandonarAsync(TipoComprobante tipo, int folio, int usuario, string nota, int umbralConfirmable, CancellationToken ct = default);
    Task<bool> RegistrarSolicitudRechazadaAsync(TipoComprobante tipo, int folio, EstadoSeguimientoCancelacion? estadoPrevio,
        string mensaje, CancellationToken ct = default);
    /// <summary>
    /// anterior and nuevo are nullable, so an event can be logged without a known previous or new
    /// state.
    /// </summary>
    Task RegistrarEventoAsync(TipoComprobante tipo, int folio, string evento, EstadoSeguimientoCancelacion? anterior,
        EstadoSeguimientoCancelacion? nuevo, string? satEstado, int? usuario, string? detalle, CancellationToken ct = default);
}
