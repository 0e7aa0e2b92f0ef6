using Cfdi.Core.Configuracion;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Servicios;
using Cfdi.Pac.Edicom;
using Cfdi.Supervisor.Forms;
using Cfdi.Supervisor.Servicios;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Velopack;

namespace Cfdi.Supervisor;

/// <summary>
/// Arranque del supervisor: la misma configuración que el CLI (appsettings.json junto al
/// ejecutable, luego las variables <c>CFDI_</c>), el contenedor y la ventana principal.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack's startup hooks must run before anything else in the process.
        VelopackApp.Build().Run();

        // The rolling file lands where LectorLogsLocal looks for cfdi-supervisor-*.log.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(RutaLogsResolver.ResolverDesdeEnvironment(), "cfdi-supervisor-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        try
        {
            using var servicios = ConstruirServicios(LeerConfiguracion());
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(servicios));
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>appsettings.json junto al ejecutable y, encima, las variables <c>CFDI_</c>.</summary>
    internal static IConfiguration LeerConfiguracion() => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: false)
        .AddEnvironmentVariables("CFDI_")
        .Build();

    /// <summary>
    /// Composition root del supervisor: el motor Edicom más lo que las ventanas resuelven y el
    /// motor no registra.
    /// </summary>
    internal static ServiceProvider ConstruirServicios(IConfiguration config)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddSerilog());
        services.AddCfdiMotorEdicom(config, out _);

        services.Configure<OpcionesSeguimientoCancelacion>(config.GetSection("SeguimientoCancelacion"));
        services.AddScoped<IRepositorioCandidatosCancelacion, SqlRepositorioCandidatosCancelacion>();
        services.AddScoped<IServicioSeguimientoCancelacion, ServicioSeguimientoCancelacion>();
        services.AddScoped<IRepositorioFechaCfdi, SqlRepositorioFechaCfdi>();
        // The cancellations screen's abandon and retro sweep, as the CLI registers them.
        services.AddScoped<ICandadoCicloCancelacion, SqlCandadoCicloCancelacion>();
        services.AddScoped<IEjecutorCicloSeguimiento, EjecutorCicloSeguimiento>();
        services.AddScoped<IServicioAbandonoCancelacion, ServicioAbandonoCancelacion>();

        services.AddSingleton<IMonitorCancelacionesEnProceso, MonitorCancelacionesEnProceso>();
        services.AddSingleton<IActualizadorSupervisor, ActualizadorSupervisorVelopack>();
        services.AddSingleton<IDetectorServicioLocal, DetectorServicioLocalTcp>();
        services.AddSingleton<IServicioTimbradoSupervisor, ServicioTimbradoSupervisor>();
        services.AddSingleton<IServicioCambioFecha, ServicioCambioFecha>();
        services.AddSingleton<ILectorLogsLocal, LectorLogsLocal>();
        services.AddHttpClient<ILectorLogsRemoto, LectorLogsService>(http => http.BaseAddress =
            new Uri(Environment.GetEnvironmentVariable("CFDI_SERVICE_URL") ?? "http://localhost:3050"));

        return services.BuildServiceProvider();
    }
}
