using System.Net.Http;
using Cfdi.Core.Pac;
using Polly;
using Polly.Retry;
using Polly.Timeout;

namespace Cfdi.Pac.Edicom;

/// <summary>
/// Políticas de reintento y de tiempo máximo para las llamadas al PAC.
/// </summary>
public static class PoliticasPac
{
    /// <summary>
    /// Reintentos de la subida al PAC: fallas HTTP que no sean del handshake, tiempos agotados y
    /// excepciones transitorias del PAC (salvo handshake y respuesta vacía). Espera exponencial desde
    /// 250 ms, con jitter.
    /// </summary>
    public static AsyncRetryPolicy Retry(int maxReintentos)
        => Policy
            .Handle<HttpRequestException>(ex => !EdicomPac.EsFallaDeHandshake(ex))
            .Or<TimeoutRejectedException>()
            .Or<ExcepcionPac>(ex => ex.EsTransiente && !EdicomPac.EsFallaDeHandshake(ex) && !EdicomPac.EsRespuestaVacia(ex))
            .WaitAndRetryAsync(
                Math.Max(0, maxReintentos),
                intento => ConJitter(TimeSpan.FromMilliseconds(250 * Math.Pow(2, intento - 1))));

    /// <summary>
    /// Reintentos ante fallas del handshake TLS: espera de 1 s, 3 s, 9 s…, con jitter.
    /// </summary>
    public static AsyncRetryPolicy RetryHandshake(int reintentos = 3)
        => Policy
            .Handle<HttpRequestException>(EdicomPac.EsFallaDeHandshake)
            .Or<ExcepcionPac>(ex => EdicomPac.EsFallaDeHandshake(ex))
            .WaitAndRetryAsync(
                Math.Max(0, reintentos),
                intento => ConJitter(TimeSpan.FromSeconds(Math.Pow(3, intento - 1))));

    /// <summary>Varía la espera entre el 70 % y el 130 % de su valor nominal.</summary>
    internal static TimeSpan ConJitter(TimeSpan nominal)
    {
        if (nominal <= TimeSpan.Zero)
        {
            return nominal;
        }

        // The factor falls in [0.7, 1.3), e.g. 1 s becomes between 700 ms and 1300 ms.
        double factor = 0.7 + Random.Shared.NextDouble() * 0.6;
        return TimeSpan.FromTicks((long)(nominal.Ticks * factor));
    }

    /// <summary>
    /// Reintentos de cancelación ante rechazos no transitorios cuyo código el PAC marca como
    /// reintentable; la espera base se triplica en cada intento.
    /// </summary>
    public static AsyncRetryPolicy RetryCancelacion(int maxReintentos, int esperaBaseMs)
        => Policy
            .Handle<ExcepcionPac>(ex =>
                !ex.EsTransiente && CodigosRechazoPac.EsReintentableEnCancelacion(ex.CodigoErrorPac))
            .WaitAndRetryAsync(
                Math.Max(0, maxReintentos),
                intento => TimeSpan.FromMilliseconds(Math.Max(1, esperaBaseMs) * Math.Pow(3, intento - 1)));

    /// <summary>
    /// Tope por intento, con piso de 1 s. <c>Pessimistic</c>: corta la espera aunque la operación no
    /// atienda la cancelación.
    /// </summary>
    public static AsyncTimeoutPolicy Timeout(int segundos)
        => Policy.TimeoutAsync(TimeSpan.FromSeconds(Math.Max(1, segundos)), TimeoutStrategy.Pessimistic);

    /// <summary>
    /// Tope total de la operación, sin piso: con 0 o menos no hay tope.
    /// </summary>
    public static IAsyncPolicy TechoTotal(int segundos)
        => segundos > 0
            ? Policy.TimeoutAsync(TimeSpan.FromSeconds(segundos), TimeoutStrategy.Optimistic)
            : Policy.NoOpAsync();
}
