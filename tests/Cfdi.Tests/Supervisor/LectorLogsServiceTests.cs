/*
 * Starts the local-service HTTP app on a free port, serving a temporary three-line log file, and
 * checks the Supervisor's LectorLogsService against it over a real HttpClient. InitializeAsync
 * writes the file before starting the app, and DisposeAsync disposes the client and the app before
 * deleting the file.
 */
using Cfdi.Supervisor.Servicios;
using Microsoft.AspNetCore.Builder;

namespace Cfdi.Tests.Supervisor;

/// <summary>The Supervisor's log reader against the local-service stand-in serving a real log file.</summary>
public sealed class LectorLogsServiceTests : IAsyncLifetime
{
    private readonly string _log = Path.Combine(Path.GetTempPath(), $"servicio-{Guid.NewGuid():N}.log");
    private WebApplication _app = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        await File.WriteAllLinesAsync(_log, ["uno", "dos", "tres"]);
        _app = ServidorPac.Programa.CrearServicioLocal(
            ["--ServidorPac:UrlServicioLocal=http://127.0.0.1:0", "--ServidorPac:ApiKeyServicioLocal=clave", $"--ServidorPac:ArchivoLog={_log}"]);
        await _app.StartAsync();
        // The trailing slash makes relative request paths append to the base address instead of
        // replacing its last segment.
        _http = new HttpClient { BaseAddress = new Uri(_app.Urls.First() + "/") };
    }

    [Fact]
    public async Task Lee_las_ultimas_lineas_del_log()
    {
        // Asking for 2 lines of "uno", "dos", "tres" should return the last two in file order.
        var resultado = await new LectorLogsService(_http, () => "clave").LeerAsync(2, CancellationToken.None);

        Assert.Null(resultado.Error);
        Assert.Equal(Path.GetFileName(_log), resultado.NombreArchivo);
        Assert.Equal(["dos", "tres"], resultado.Lineas);
    }

    [Fact]
    public async Task Una_api_key_equivocada_se_reporta_como_credencial()
    {
        var resultado = await new LectorLogsService(_http, () => "otra").LeerAsync(2, CancellationToken.None);

        Assert.Empty(resultado.Lineas);
        // A wrong key comes back as no lines plus an error that mentions the API key, not as an
        // exception.
        Assert.Contains("API key", resultado.Error);
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
        File.Delete(_log);
    }
}
