// Entry point of the stand-in for the Edicom PAC, SAT's CFDI status service and (with
// --servicio-local) the local service whose logs the Supervisor reads. Settings: section
// "ServidorPac" (OpcionesServidorPac), from the command line (--ServidorPac:Clave=valor) or the
// environment (ServidorPac__Clave).
using Cfdi.Core.CadenaOriginal;

namespace ServidorPac;

/// <summary>Arranque del stand-in.</summary>
public static class Programa
{
    /// <summary>Opción que además levanta el servicio local.</summary>
    public const string OpcionServicioLocal = "--servicio-local";

    public static async Task Main(string[] args)
    {
        string[] resto = args.Where(a => a != OpcionServicioLocal).ToArray();
        var servidores = new List<Task> { CrearServidorPac(resto).RunAsync() };
        if (resto.Length != args.Length)
            servidores.Add(CrearServicioLocal(resto).RunAsync());
        await Task.WhenAll(servidores).ConfigureAwait(false);
    }

    /// <summary>
    /// El PAC (<c>/EdiwinWS/services/CFDi</c>), la consulta SAT (<c>/ConsultaCFDIService.svc</c>) y la
    /// respuesta del receptor a una cancelación (<c>/receptor/{uuid}?respuesta=acepta|rechaza</c>).
    /// </summary>
    public static WebApplication CrearServidorPac(string[] args)
    {
        WebApplicationBuilder builder = Preparar(args, o => o.Url);
        builder.Services.AddSingleton<AlmacenEstado>();
        builder.Services.AddSingleton<CertificadoSat>();
        builder.Services.AddSingleton<Bitacora>();
        builder.Services.AddSingleton<IProveedorCadenaOriginal, XsltCadenaOriginal>();
        builder.Services.AddSingleton<ServicioEdicom>();
        builder.Services.AddSingleton<ServicioConsultaSat>();

        WebApplication app = builder.Build();
        app.MapPost("/EdiwinWS/services/CFDi", (HttpRequest r, ServicioEdicom s) => s.AtenderAsync(r));
        app.MapPost("/ConsultaCFDIService.svc", (HttpRequest r, ServicioConsultaSat s) => s.AtenderAsync(r));
        app.MapPost("/receptor/{uuid}", (string uuid, string? respuesta, ServicioConsultaSat s) => s.Responder(uuid, respuesta));
        return app;
    }

    /// <summary>El servicio local: <c>GET admin/logs/tail</c>.</summary>
    public static WebApplication CrearServicioLocal(string[] args)
    {
        WebApplicationBuilder builder = Preparar(args, o => o.UrlServicioLocal);
        builder.Services.AddSingleton<ServicioLogs>();

        WebApplication app = builder.Build();
        app.MapGet("/admin/logs/tail", (HttpRequest r, int? n, ServicioLogs s) => s.Cola(r, n));
        return app;
    }

    private static WebApplicationBuilder Preparar(string[] args, Func<OpcionesServidorPac, string> url)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        OpcionesServidorPac opciones = builder.Configuration.GetSection("ServidorPac").Get<OpcionesServidorPac>() ?? new();
        builder.Services.AddSingleton(opciones);
        builder.WebHost.UseUrls(url(opciones));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        return builder;
    }
}
