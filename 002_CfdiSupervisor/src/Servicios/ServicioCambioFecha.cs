using Cfdi.Core.Persistencia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Implementación del cambio de fecha del CFDI: atómico por fila (cada cambio abre su propio
/// scope), secuencial y cancelable entre fila y fila.
/// </summary>
/// <remarks>
/// Re-evalúa <see cref="ReglasCambioFecha.ValidarFecha"/> ANTES de cada fila contra la fecha
/// actual <b>del sistema</b> (<see cref="DateTime.Now"/>), pasada <b>naive</b>, para comparar en las
/// MISMAS unidades que la fecha nueva. Si la fecha es inválida, no toca la base y registra un WARNING.
/// Luego llama <see cref="IRepositorioFechaCfdi.ActualizarFechaAsync"/> del Core.
/// <para>0 filas afectadas (el folio no existe para ese emisor) son un fallo PROPIO de la orden:
/// no abortan el lote, se registran fallidas con un mensaje accionable y se sigue con la siguiente.</para>
/// </remarks>
public sealed class ServicioCambioFecha : IServicioCambioFecha
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ServicioCambioFecha> _log;
    /// <summary>
    /// Injectable so tests can fix the naive local now used by ValidarFecha.
    /// </summary>
    private readonly Func<DateTime> _ahora;

    public ServicioCambioFecha(
        IServiceScopeFactory scopeFactory,
        ILogger<ServicioCambioFecha> log)
        : this(scopeFactory, log, () => DateTime.Now)
    {
    }

    /// <summary>Constructor con reloj inyectable naive local — para tests.</summary>
    internal ServicioCambioFecha(
        IServiceScopeFactory scopeFactory,
        ILogger<ServicioCambioFecha> log,
        Func<DateTime> ahora)
    {
        ArgumentNullException.ThrowIfNull(scopeFactory);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(ahora);
        _scopeFactory = scopeFactory;
        _log = log;
        _ahora = ahora;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ResultadoCambioFecha>> CambiarFechasAsync(
        IReadOnlyList<SolicitudCambioFecha> solicitudes,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(solicitudes);

        // The user name is read once and used in every log line of the batch.
        var usuario = Environment.UserName;
        var resultados = new List<ResultadoCambioFecha>(solicitudes.Count);
        foreach (var solicitud in solicitudes)
        {
            // Cancellation is checked only between rows. A row in progress stops through the token
            // passed to the repository.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // Re-chequeo de la fecha ANTES de llamar al repo, para que la GUI muestre el motivo concreto.
            var rechazo = ReglasCambioFecha.ValidarFecha(solicitud.FechaNueva, _ahora());
            if (rechazo is not null)
            {
                _log.LogWarning(
                    "Cambio fecha_CFDI RECHAZADO (72h) · usuario={Usuario} tipo={Tipo} folio={Folio} rfc={Rfc} vieja={Vieja:yyyy-MM-ddTHH:mm:ss} nueva={Nueva:yyyy-MM-ddTHH:mm:ss} razón={Razon} · {Motivo}",
                    usuario, solicitud.Tipo, solicitud.Folio, solicitud.Rfc, solicitud.FechaVieja, solicitud.FechaNueva, solicitud.Razon, rechazo);
                resultados.Add(new ResultadoCambioFecha(solicitud, Exito: false, MensajeError: rechazo));
                continue;
            }

            try
            {
                int afectados;
                // One scope per row, disposed before logging, so a failing row shares no scoped
                // state with the next one.
                using (var scope = _scopeFactory.CreateScope())
                {
                    var repo = scope.ServiceProvider.GetRequiredService<IRepositorioFechaCfdi>();
                    afectados = await repo
                        .ActualizarFechaAsync(solicitud.Tipo, solicitud.Folio, solicitud.Rfc, solicitud.FechaNueva, ct)
                        .ConfigureAwait(false);
                }

                // Zero means nothing changed. Any positive count is reported as applied.
                if (afectados == 0)
                {
                    // El folio no existe para ese emisor: fallo propio de la orden, no aborta el lote.
                    _log.LogWarning(
                        "Cambio fecha_CFDI SIN EFECTO · usuario={Usuario} tipo={Tipo} folio={Folio} rfc={Rfc} nueva={Nueva:yyyy-MM-ddTHH:mm:ss} razón={Razon}",
                        usuario, solicitud.Tipo, solicitud.Folio, solicitud.Rfc, solicitud.FechaNueva, solicitud.Razon);
                    resultados.Add(new ResultadoCambioFecha(
                        solicitud, Exito: false, MensajeError: "No se actualizó ninguna fila: el folio no existe para ese emisor."));
                    continue;
                }

                _log.LogInformation(
                    "Cambio fecha_CFDI APLICADO · usuario={Usuario} tipo={Tipo} folio={Folio} rfc={Rfc} vieja={Vieja:yyyy-MM-ddTHH:mm:ss} nueva={Nueva:yyyy-MM-ddTHH:mm:ss} razón={Razon}",
                    usuario, solicitud.Tipo, solicitud.Folio, solicitud.Rfc, solicitud.FechaVieja, solicitud.FechaNueva, solicitud.Razon);
                resultados.Add(new ResultadoCambioFecha(solicitud, Exito: true, MensajeError: null));
            }
            catch (OperationCanceledException)
            {
                // The cancelled row is recorded and the batch stops. Later rows get no result, so
                // the list can be shorter than the input. The same happens after the break above.
                resultados.Add(new ResultadoCambioFecha(solicitud, Exito: false, MensajeError: "Cambio de fecha cancelado"));
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is recorded with its message, and the batch continues with the
                // next row.
                _log.LogError(ex,
                    "Cambio fecha_CFDI FALLÓ · usuario={Usuario} tipo={Tipo} folio={Folio} rfc={Rfc} nueva={Nueva:yyyy-MM-ddTHH:mm:ss} razón={Razon}",
                    usuario, solicitud.Tipo, solicitud.Folio, solicitud.Rfc, solicitud.FechaNueva, solicitud.Razon);
                resultados.Add(new ResultadoCambioFecha(solicitud, Exito: false, MensajeError: ex.Message));
            }
        }

        return resultados;
    }
}
