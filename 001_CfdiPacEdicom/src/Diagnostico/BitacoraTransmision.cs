using System.Net.Sockets;
using System.Security.Authentication;

namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>
/// Registra los intentos de un envío: en qué fase terminó cada uno y cuánto duró, para diagnosticar
/// una falla sin tener que reproducirla.
/// </summary>
internal sealed class BitacoraTransmision
{
    readonly object _candado = new();
    readonly List<string> _renglones = [];
    /// <summary>
    /// Held as an int so Volatile and Interlocked can work on it; 0 means nothing was sent.
    /// </summary>
    int _seEnvio;
    int _intentos;

    public bool SeEnvioAlgo => Volatile.Read(ref _seEnvio) != 0;

    public int Intentos => Volatile.Read(ref _intentos);

    internal void MarcarEnvio() => Volatile.Write(ref _seEnvio, 1);

    /// <summary>
    /// Interlocked gives unique consecutive numbers even when attempts are opened concurrently.
    /// </summary>
    public IntentoTransmision AbrirIntento() =>
        new(this, Interlocked.Increment(ref _intentos));

    internal void Anotar(string renglon)
    {
        lock (_candado)
        {
            _renglones.Add(renglon);
        }
    }

    public string Resumen()
    {
        lock (_candado)
        {
            // An empty log yields an empty string, so callers can append it without adding an
            // empty "intentos=[]".
            return _renglones.Count == 0
                ? string.Empty
                : "intentos=[" + string.Join("; ", _renglones) + "]";
        }
    }

    /// <summary>
    /// Etiqueta de la fase en que nació la falla. Categorías gruesas y estables, comparables entre
    /// corridas; el detalle de la falla queda aparte.
    /// </summary>
    internal static string DescribirFase(Exception? falla, bool seEnvio)
    {
        if (falla is null)
        {
            return "ok";
        }

        // Una falla envuelta puede esconder un socket: se recorre la cadena entera, no solo el tope.
        for (Exception? e = falla; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException)
            {
                return "handshake";
            }

            if (e is SocketException se)
            {
                return se.SocketErrorCode switch
                {
                    SocketError.HostNotFound
                        or SocketError.TryAgain
                        or SocketError.NoData => "dns",
                    SocketError.NetworkUnreachable
                        or SocketError.TimedOut
                        or SocketError.ConnectionRefused
                        or SocketError.HostUnreachable => "connect",
                    _ => seEnvio ? "envio-o-respuesta" : "connect",
                };
            }
        }

        // No recognised cause: the split is only on whether the envelope began to go out.
        return seEnvio ? "espera-respuesta" : "conexion";
    }
}
