using System.Net.Http.Json;
using Cfdi.Supervisor.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Lee las últimas líneas del log del servicio <b>a través del HTTP API</b>
/// (<c>GET /admin/logs/tail</c>).
///
/// <para>
/// Leerlo por HTTP y no por disco evita tener que conocer la ruta de instalación del
/// servicio: el endpoint resuelve la ruta desde el propio proceso del servicio.
/// </para>
/// </summary>
/// <remarks>
/// Usa el <see cref="HttpClient"/> recibido y le pega la API key en el encabezado
/// <c>X-Api-Key</c>, sacada de <c>CFDI_SERVICE_APIKEY</c> (variable de entorno del usuario o, donde
/// no hay entorno de usuario, como Mono, la del proceso).
/// </remarks>
public sealed class LectorLogsService : ILectorLogsRemoto
{
    private readonly HttpClient _http;
    private readonly Func<string?> _lectorApiKey;

    public LectorLogsService(HttpClient http)
        : this(http, () => Environment.GetEnvironmentVariable("CFDI_SERVICE_APIKEY", EnvironmentVariableTarget.User)
            ?? Environment.GetEnvironmentVariable("CFDI_SERVICE_APIKEY"))
    {
    }

    /// <summary>
    /// Constructor interno: recibe la api key <b>inyectada por función</b> para no depender
    /// de la variable de entorno compartida. El constructor público pasa la función
    /// vinculada a la variable de entorno real.
    /// </summary>
    internal LectorLogsService(HttpClient http, Func<string?> lectorApiKey)
    {
        _http = http;
        _lectorApiKey = lectorApiKey;
    }

    public async Task<ResultadoLogs> LeerAsync(int maxLineas, CancellationToken ct)
    {
        try
        {
            // GET /admin/logs/tail?n=<maxLineas> — un 200 sin líneas también se entrega
            // como éxito.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"admin/logs/tail?n={maxLineas}");
            // The key is read on every call, not cached in the constructor, so a value changed in
            // the user environment applies on the next poll.
            var apiKey = _lectorApiKey();
            // With no key configured the request still goes out without the header; the service
            // then answers 401/403 and the strip shows the credential message.
            if (!string.IsNullOrWhiteSpace(apiKey))
                req.Headers.Add("X-Api-Key", apiKey);

            // The caller's token is passed through, so a cancellation surfaces as an exception and
            // ends up in the catch below as a failed read.
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Distingue el rechazo de credenciales (401/403) de un fallo del servicio
                // para que la franja informativa indique acción correctiva, no "no se pudo
                // leer" genérico.
                var detalle = resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                           || resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "El servicio HTTP rechazó la API key (credencial inválida o no configurada)."
                    : $"El servicio HTTP respondió {(int)resp.StatusCode}.";
                // Every failure path returns a null file name and empty lines with a message; a
                // non-null message is the only failure signal.
                return new ResultadoLogs(null, Array.Empty<string>(), detalle);
            }

            // A body of literal JSON null deserializes to null rather than throwing, which is why
            // it is checked separately from malformed JSON.
            var payload = await resp.Content.ReadFromJsonAsync<RespuestaTail>(ct).ConfigureAwait(false);
            if (payload is null)
                return new ResultadoLogs(null, Array.Empty<string>(), "Respuesta vacía del servicio HTTP.");

            // A missing or null "lineas" array becomes an empty list, so callers never see a null
            // collection on success.
            return new ResultadoLogs(payload.archivo, payload.lineas ?? Array.Empty<string>(), null);
        }
        catch (Exception ex)
        {
            // Red, DNS, timeout, JSON malformado: el monitor sigue andando (sin logs) y la
            // franja avisa de la causa.
            return new ResultadoLogs(null, Array.Empty<string>(),
                "No se pudo leer el log del servicio: " + ex.Message);
        }
    }

    /// <summary>
    /// Forma de la respuesta de <c>GET /admin/logs/tail</c>: <c>{ archivo, lineas }</c>.
    /// </summary>
    private sealed record RespuestaTail(string? archivo, string[]? lineas);
}
