/*
 * Runs a caller's async database operation up to BackoffsDefault.Length times, pausing between
 * failed attempts, and turns the final failure into a RecoveryReintentoAgotadoException that
 * carries the context and the last error. Cancellation is never retried. The two-argument
 * constructor accepts any delay function in place of Task.Delay, so the waits can be replaced.
 */
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Recovery;

/// <summary>
///   Política de reintentos con backoff fijo [1s, 5s, 15s]: hasta 3 intentos de la
///   operación de base de datos, esperando entre ellos según BackoffsDefault.
/// </summary>
public sealed class PoliticaReintentoBdFija : IPoliticaReintentoBd {
  public static readonly TimeSpan[] BackoffsDefault = new[] {
    TimeSpan.FromSeconds(1),
    TimeSpan.FromSeconds(5),
    TimeSpan.FromSeconds(15),
  };

  private readonly ILogger<PoliticaReintentoBdFija> _log;
  private readonly Func<TimeSpan, CancellationToken, Task> _delay;

  public PoliticaReintentoBdFija(ILogger<PoliticaReintentoBdFija> log)
    : this(log, (ts, ct) => Task.Delay(ts, ct)) {
  }

  public PoliticaReintentoBdFija(ILogger<PoliticaReintentoBdFija> log, Func<TimeSpan, CancellationToken, Task> delay) {
    ArgumentNullException.ThrowIfNull(log);
    ArgumentNullException.ThrowIfNull(delay);
    _log = log;
    _delay = delay;
  }

  public async Task EjecutarConReintentosAsync(
      Func<CancellationToken, Task> operacion,
      string contexto,
      CancellationToken ct = default) {
    ArgumentNullException.ThrowIfNull(operacion);
    ArgumentNullException.ThrowIfNull(contexto);

    Exception? ultima = null;
    var intento = 1;

    while (intento <= BackoffsDefault.Length) {
      ct.ThrowIfCancellationRequested();
      try {
        await operacion(ct).ConfigureAwait(false);
        return;
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception ex) {
        ultima = ex;
        _log.LogWarning(
            ex,
            "Intento {Intento}/{Total} falló en contexto {Contexto}: {Mensaje}",
            intento, BackoffsDefault.Length, contexto, ex.Message);

        // After the last attempt fails, the loop ends without waiting.
        if (intento == BackoffsDefault.Length) {
          break;
        }
        // Attempt n waits BackoffsDefault[n - 1]. Attempt 1 failing waits 1s, and attempt 2
        // failing waits 5s. A cancellation raised during this wait leaves the method directly.
        var backoff = BackoffsDefault[intento - 1];
        await _delay(backoff, ct).ConfigureAwait(false);
      }
      intento++;
    }

    _log.LogError(ultima, "Reintentos agotados ({Total}) en contexto {Contexto}", BackoffsDefault.Length, contexto);
    // The method gets here only after a failed last attempt, so ultima already holds that
    // failure's exception.
    throw new RecoveryReintentoAgotadoException(contexto, BackoffsDefault.Length, ultima!);
  }
}

public sealed class RecoveryReintentoAgotadoException : Exception {
  public string Contexto { get; }

  public int IntentosTotales { get; }

  public RecoveryReintentoAgotadoException(string contexto, int intentosTotales, Exception ultimaExcepcion)
    : base($"Reintentos agotados ({intentosTotales}) en contexto '{contexto}': {ultimaExcepcion.Message}", ultimaExcepcion) {
    Contexto = contexto;
    IntentosTotales = intentosTotales;
  }
}
