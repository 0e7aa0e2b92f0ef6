// Stand-in for .NET's System.Threading.PeriodicTimer on net48: ticks on a fixed period; each
// WaitForNextTickAsync completes at the next tick (at once if one is pending) and returns false
// once the timer is disposed.
namespace System.Threading;

public sealed class PeriodicTimer : IDisposable
{
    private readonly Timer _timer;
    private readonly object _lock = new();
    private TaskCompletionSource<bool>? _espera;
    private bool _pendiente;
    private bool _dispuesto;

    public PeriodicTimer(TimeSpan period)
    {
        if (period <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(period));
        _timer = new Timer(_ => Tick(true), null, period, period);
    }

    public ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        TaskCompletionSource<bool> espera;
        lock (_lock)
        {
            if (_dispuesto) return new ValueTask<bool>(false);
            if (_pendiente)
            {
                _pendiente = false;
                return new ValueTask<bool>(true);
            }
            // .NET's PeriodicTimer throws InvalidOperationException when a wait is already
            // outstanding; here a second call replaces the first wait, which then never completes.
            espera = _espera = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        if (cancellationToken.CanBeCanceled)
        {
            cancellationToken.Register(() => espera.TrySetCanceled(cancellationToken));
        }
        return new ValueTask<bool>(espera.Task);
    }

    private void Tick(bool valor)
    {
        TaskCompletionSource<bool>? espera;
        lock (_lock)
        {
            espera = _espera;
            _espera = null;
            if (espera is null && valor) _pendiente = true;
        }
        espera?.TrySetResult(valor);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_dispuesto) return;
            _dispuesto = true;
        }
        _timer.Dispose();
        Tick(false);
    }
}
