using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Implementación WinForms del monitor continuo de cancelaciones. Corre el ciclo de
/// seguimiento del Core para UN contexto (emisor + rango + tipos) en un temporizador y
/// notifica cada ciclo vía <see cref="CicloCompletado"/>.
/// </summary>
/// <remarks>
/// Usa <see cref="PeriodicTimer"/> e invoca <see cref="IServicioSeguimientoCancelacion.EjecutarCicloAsync"/>;
/// cada ciclo abre su propio alcance (<see cref="IServiceScopeFactory.CreateScope"/>) para resolver
/// el servicio de seguimiento y sus dependencias.
/// <para>Serializa ciclos concurrentes (un <see cref="SemaphoreSlim"/> de 1). Un fallo puntual no mata el
/// monitor: se loggea (<see cref="Log"/>) y continúa al siguiente tick. El monitor delega toda la
/// lógica al Core y mapea el resumen al modelo visual del supervisor.</para>
/// </remarks>
public sealed class MonitorCancelacionesEnProceso : IMonitorCancelacionesEnProceso, IDisposable
{
    private static readonly TimeSpan IntervaloDefault = TimeSpan.FromMinutes(30);

    /// <summary>Contexto del ciclo: a qué emisor/rango/tipos aplica el monitor.</summary>
    private sealed record ContextoMonitor(string RfcEmisor, DateTime Desde, DateTime Hasta, IReadOnlyCollection<TipoComprobante> Tipos);

    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Intervalo del temporizador del monitor de cancelaciones en proceso.
    /// </summary>
    private readonly TimeSpan _intervalo;
    private readonly SemaphoreSlim _candado = new(1, 1);
    private readonly object _sync = new();

    private ContextoMonitor? _contexto;
    private CancellationTokenSource? _cts;
    private PeriodicTimer? _timer;
    private bool _activo;
    private DateTime? _ultimaVerificacion;

    /// <summary>
    /// Crea el monitor.
    /// </summary>
    /// <param name="scopeFactory">
    /// Genera un alcance por ciclo para resolver el servicio de seguimiento de cancelación y sus dependencias
    /// scoped sin compartirlas entre ciclos.
    /// </param>
    /// <param name="intervalo">
    /// Intervalo del temporizador del monitor. <paramref name="intervalo"/> == <c>null</c> usa
    /// <see cref="IntervaloDefault"/> (30 minutos). Si se proporciona explícitamente y no es positivo, lanza
    /// <see cref="ArgumentOutOfRangeException"/> (el temporizador no acepta cero ni negativos).
    /// </param>
    public MonitorCancelacionesEnProceso(IServiceScopeFactory scopeFactory, TimeSpan? intervalo = null)
    {
        ArgumentNullException.ThrowIfNull(scopeFactory);
        // Null selects the default. Only an explicitly given value is range-checked.
        if (intervalo is { } valor && valor <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalo), valor, "El intervalo debe ser positivo.");
        }
        _scopeFactory = scopeFactory;
        _intervalo = intervalo ?? IntervaloDefault;
    }

    /// <summary>Ver contrato <see cref="IMonitorCancelacionesEnProceso"/>.</summary>
    public bool Activo
    {
        get { lock (_sync) return _activo; }
    }

    /// <summary>Ver contrato <see cref="IMonitorCancelacionesEnProceso"/>.</summary>
    public DateTime? UltimaVerificacion
    {
        get { lock (_sync) return _ultimaVerificacion; }
    }

    /// <summary>Ver contrato <see cref="IMonitorCancelacionesEnProceso"/>.</summary>
    public event EventHandler<CicloMonitorCompletado>? CicloCompletado;

    /// <summary>Ver contrato <see cref="IMonitorCancelacionesEnProceso"/>.</summary>
    public void Iniciar(string rfcEmisor, DateTime desde, DateTime hasta, IReadOnlyCollection<TipoComprobante> tipos)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rfcEmisor);
        ArgumentNullException.ThrowIfNull(tipos);

        lock (_sync)
        {
            // Reinicio limpio: si ya estaba Activo se detiene su estado interno (cts/timer) y se sigue.
            DetenerInterno();

            // Tipos is copied to an array, so later changes to the caller's collection do not
            // alter the running context.
            _contexto = new ContextoMonitor(rfcEmisor, desde, hasta, tipos.ToArray());
            _cts = new CancellationTokenSource();
            // The first tick comes one full interval after Iniciar (30 minutes by default), so no
            // cycle runs at start. VerificarAhoraAsync gives an immediate one.
            _timer = new PeriodicTimer(_intervalo);
            // The task is not awaited. The loop runs on its own and ends when the token is
            // cancelled, or when the timer is disposed, because WaitForNextTickAsync then returns
            // false.
            BucleAsync(_timer, _cts.Token);
            // Set last, inside the same lock as the timer and token, so Activo never reads true
            // while they are still null.
            _activo = true;
        }
    }

    /// <summary>Ver contrato <see cref="IMonitorCancelacionesEnProceso"/>.</summary>
    public void Detener()
    {
        lock (_sync)
        {
            DetenerInterno();
        }
    }

    /// <summary>Detiene temporizador y token sin notificar eventos; debe invocarse bajo <see cref="_sync"/>.</summary>
    private void DetenerInterno()
    {
        // Cancel comes before Dispose so the pending WaitForNextTickAsync and any running cycle
        // see the cancellation. Each Iniciar gets a new token source; none is reused.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        _timer?.Dispose();
        _timer = null;

        _activo = false;
    }

    /// <summary>Ver contrato <see cref="IMonitorCancelacionesEnProceso"/>.</summary>
    /// <remarks>
    /// Requiere un contexto previo de <see cref="Iniciar"/>. La serialización con el ciclo periódico
    /// sigue en <see cref="EjecutarCicloAsync"/> (<see cref="SemaphoreSlim"/> 1).
    /// </remarks>
    public async Task VerificarAhoraAsync(CancellationToken ct = default)
    {
        ContextoMonitor? contexto;
        lock (_sync)
        {
            // Detener never clears _contexto, so after a stop VerificarAhoraAsync still runs with
            // the last context.
            contexto = _contexto;
        }

        if (contexto is null)
        {
            throw new InvalidOperationException(
                "El monitor no tiene contexto: llame Iniciar(rfc, desde, hasta, tipos) antes de VerificarAhoraAsync.");
        }

        try
        {
            await EjecutarCicloAsync(contexto, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees its own cancellation. Any other failure
            // is only logged.
            throw;
        }
        catch (Exception ex)
        {
            // El fallo no se propaga: el llamador observa UltimaVerificacion para saber si corrió.
            Log.Warning(ex, "Falló el ciclo de seguimiento de cancelaciones (VerificarAhoraAsync); el siguiente reintenta.");
        }
    }

    /// <summary>Bucle de espera asíncrona del temporizador hasta que se cancele el token.</summary>
    private async Task BucleAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                ContextoMonitor? contexto;
                lock (_sync)
                {
                    contexto = _contexto;
                }

                if (contexto is null)
                {
                    // A tick with no context is skipped, not treated as an error.
                    continue;
                }

                // Un fallo puntual en un ciclo se loggea y el bucle continúa al siguiente tick.
                // OperationCanceledException es condición de paro limpio.
                try
                {
                    await EjecutarCicloAsync(contexto, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Falló el ciclo de seguimiento de cancelaciones (timer periódico); el siguiente tick reintenta.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Se detuvo por Iniciar/Detener o Dispose: paro limpio sin notificar ciclo final.
            return;
        }
    }

    /// <summary>
    /// Ejecuta un ciclo del servicio de seguimiento del Core, mapea el resumen al contrato visual del
    /// supervisor y notifica <see cref="CicloCompletado"/>. Serializa ciclos concurrentes con
    /// <see cref="_candado"/> (propagando el <see cref="CancellationToken"/> al semáforo y al Core).
    /// </summary>
    /// <remarks>
    /// Cada invocación abre su propio alcance (<c>using var scope</c>) y resuelve el servicio del Core
    /// por el alcance para que sus dependencias scoped sean frescas y no se compartan entre ciclos.
    /// </remarks>
    private async Task EjecutarCicloAsync(ContextoMonitor contexto, CancellationToken ct)
    {
        // Waiting with the token lets a cycle queued behind another give up when the monitor
        // stops. The resulting OperationCanceledException ends the loop cleanly.
        await _candado.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The scope is disposed at the end of the try block, before the semaphore is released,
            // so the next cycle never overlaps the previous scope.
            using var scope = _scopeFactory.CreateScope();

            var servicio = scope.ServiceProvider.GetRequiredService<IServicioSeguimientoCancelacion>();

            var resumen = await servicio
                .EjecutarCicloAsync(contexto.RfcEmisor, contexto.Desde, contexto.Hasta, contexto.Tipos, ct)
                .ConfigureAwait(false);

            // Tabla del panel: pendientes del resumen con su clasificación mapeada.
            var pendientes = resumen.Pendientes
                .Select(fila => new ResultadoVerificacionCancelacion(
                    new CandidatoCancelacion(
                        fila.Tipo,
                        fila.Folio,
                        fila.Uuid ?? string.Empty,
                        fila.RfcEmisor ?? string.Empty,
                        fila.RfcReceptor ?? string.Empty,
                        fila.Total ?? 0m,
                        CanceladoErp: true,
                        CanceladoCfdi: false),
                    MapearClasificacion(fila.Estado),
                    Sat: null,
                    Error: null))
                .ToList();

            // Local time, like the other naive local dates in the supervisor.
            var ahora = DateTime.Now;
            lock (_sync)
            {
                _ultimaVerificacion = ahora;
            }

            // The local copy keeps an unsubscribe between the null check and the call from leaving
            // a null delegate. The handler runs on the cycle's thread while the semaphore is held.
            // If it throws, the cycle counts as failed and is logged, but UltimaVerificacion has
            // already been updated.
            var handler = CicloCompletado;
            if (handler is not null)
            {
                handler(this, new CicloMonitorCompletado(ahora, pendientes, resumen));
            }
        }
        finally
        {
            _candado.Release();
        }
    }

    /// <summary>Mapea el estado de seguimiento del Core al clasificador de cancelación que lee el panel.</summary>
    private static ClasificacionCancelacion MapearClasificacion(EstadoSeguimientoCancelacion estado) => estado switch
    {
        EstadoSeguimientoCancelacion.Solicitada => ClasificacionCancelacion.EnProceso,
        EstadoSeguimientoCancelacion.EnProceso => ClasificacionCancelacion.EnProceso,
        EstadoSeguimientoCancelacion.Confirmable => ClasificacionCancelacion.AcuseFaltante,
        EstadoSeguimientoCancelacion.Confirmada => ClasificacionCancelacion.Conforme,
        EstadoSeguimientoCancelacion.Abandonada => ClasificacionCancelacion.Conforme,
        EstadoSeguimientoCancelacion.Rechazada => ClasificacionCancelacion.ExposicionLegal,
        EstadoSeguimientoCancelacion.NoEncontrada => ClasificacionCancelacion.NoEncontrado,
        EstadoSeguimientoCancelacion.ExposicionLegal => ClasificacionCancelacion.ExposicionLegal,
        _ => throw new ArgumentOutOfRangeException(nameof(estado), estado, "Estado de seguimiento desconocido."),
    };

    /// <summary>Detiene el temporizador y libera el candado.</summary>
    public void Dispose()
    {
        // The monitor stops before the semaphore is disposed, so no new loop wait starts on a
        // disposed semaphore.
        Detener();
        _candado.Dispose();
    }
}
