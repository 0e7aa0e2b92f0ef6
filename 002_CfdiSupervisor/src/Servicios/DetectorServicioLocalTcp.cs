using System.Net.Sockets;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Detecta el servicio local probando si su puerto TCP acepta conexiones. Extrae host y puerto de la URL configurada;
/// si la variable esta vacia, usa el puerto por defecto 3050.
/// </summary>
public sealed class DetectorServicioLocalTcp : IDetectorServicioLocal
{
    private const string UrlPorDefecto = "http://localhost:3050";

    private readonly Func<string?> _lectorUrl;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Crea el detector con el lector real de la variable de entorno y un timeout de 300 ms.
    /// </summary>
    public DetectorServicioLocalTcp()
        : this(() => Environment.GetEnvironmentVariable("CFDI_SERVICE_URL", EnvironmentVariableTarget.User), TimeSpan.FromMilliseconds(300))
    {
    }

    /// <summary>
    /// Constructor para pruebas: permite inyectar la fuente de la URL y el timeout.
    /// </summary>
    /// <param name="lectorUrl">Fuente de la URL (valor crudo de la variable de entorno; un vacio equivale a null) - requerido.</param>
    /// <param name="timeout">Margen maximo de la conexion de sondeo - requerido.</param>
    internal DetectorServicioLocalTcp(Func<string?> lectorUrl, TimeSpan timeout)
    {
        _lectorUrl = lectorUrl;
        _timeout = timeout;
    }

    public async Task<bool> EstaActivoAsync(CancellationToken ct)
    {
        // Una URL vacia se trata igual que ausente (el servicio usa su puerto por defecto).
        var url = _lectorUrl();
        // Blank or whitespace-only values also fall back to the default URL, as if the variable
        // were missing.
        if (string.IsNullOrWhiteSpace(url))
        {
            url = UrlPorDefecto;
        }

        // A URL that does not parse as absolute counts as an inactive service, not as an error.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        using var cliente = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The probe's own timeout rides on a token linked to the caller's, so either one ends the
        // connection attempt.
        cts.CancelAfter(_timeout);

        try
        {
            await cliente.ConnectAsync(uri.Host, uri.Port, cts.Token).ConfigureAwait(false);
            // Connected is read right after the attempt finishes; the connection is closed on
            // dispose and no data is exchanged.
            return cliente.Connected;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // El timeout propio del sondeo vencio: el servicio no acepta conexiones a tiempo.
            return false;
        }
        catch (SocketException)
        {
            // Puerto cerrado o nadie escucha: el servicio no esta activo.
            return false;
        }
    }
}
