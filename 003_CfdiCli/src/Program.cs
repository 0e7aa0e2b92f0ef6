using Cfdi.Cli.Actualizacion;

using Cfdi.Cli.Cli;

using Cfdi.Cli.Logging;

using Cfdi.Cli.Publicacion;

using Cfdi.Core.Arranque;

using Cfdi.Core.Configuracion;

using Cfdi.Core.Persistencia;

using Cfdi.Core.Servicios;

using Cfdi.Pac.Edicom;

using Microsoft.Extensions.Configuration;

using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Hosting;

using Microsoft.Extensions.Logging;

using Velopack;

namespace Cfdi.Cli;

/// <summary>
/// Entry point. Dispatch order matters: developer verbs, then update, then the update gate, and
/// only then the host. Each earlier branch returns before the gate is taken.
/// </summary>
public static class Program

{

    public static async Task<int> Main(string[] args)

    {

        // Velopack's startup hooks must run before anything else in the process; auto-apply is
        // off, so a pending update is never applied just by launching, only through the update
        // verb or the opportunistic trigger.
        VelopackApp.Build()

            .SetAutoApplyOnStartup(false)

            .Run();

        // Stays empty when there is no Velopack install, so both the banner and the flight
        // registration receive an empty version instead of failing.
        var versionInstalada = string.Empty;

        try

        {

            // Any exception from the locator is swallowed below, so startup never depends on
            // Velopack being present.
            versionInstalada = Velopack.Locators.VelopackLocator.Current?.CurrentlyInstalledVersion?.ToString() ?? string.Empty;

            Cfdi.Core.InfoAplicacion.Version = versionInstalada;

        }

        catch

        {

            // Sin instalación Velopack (dev/CI): no abortar el arranque por eso.

        }

        // La consola del cliente puede venir sin UTF-8 (cp437/cp850): sin esto, las

        // acentuadas del banner saldrían mojibake. Best-effort — si la consola no

        // acepta el viraje, lo de siempre.

        try

        {

            System.Console.OutputEncoding = System.Text.UTF8Encoding.UTF8;

        }

        catch (System.IO.IOException)

        {

            // Hosts sin consola: el proceso sigue sin el viraje de codepage.

        }

        // ANTES de cualquier despacho: los verbos pre-host igual lo emiten.

        System.Console.WriteLine(LineaBanner());

        // Los verbos de desarrollo (release/empaquetar-instalador) se resuelven SIN

        // pasar por el host .NET ni el motor PAC.

        if (ManejadorRelease.EsVerboDeRelease(args))

        {

            // Release verbs are matched before the gate, so signing or generating keys is never
            // blocked by an update in progress.
            return await EjecutarPreHost(() => ManejadorRelease.EjecutarAsync(args, System.Console.Out, System.Console.Error), "release");

        }

        if (ManejadorEmpaquetarInstalador.EsVerbo(args))

        {

            return await EjecutarPreHost(() => ManejadorEmpaquetarInstalador.EjecutarAsync(args, System.Console.Out, System.Console.Error), "empaquetar-instalador");

        }

        // `update` no pasa por la captura pre-host ni por la puerta de vuelo.

        if (ManejadorUpdate.EsVerbo(args))

        {

            // Goes straight to the handler without the pre-host capture, so an exception here is
            // not turned into exit 99.
            return await ManejadorUpdate.EjecutarAsync(args, System.Console.Out, System.Console.Error);

        }

        // Puerta de actualización: se toma el vuelo solo si no hay un update en curso;

        // los verbos excluidos la saltan.

        System.IDisposable? vueloPuerta = null;

        if (!DisparadorUpdateOportunista.EsVerboExcluido(args))

        {

            // The current PID and installed version are recorded so the updater can tell which
            // runs are in flight before it applies a package.
            ResultadoVuelo resultado = PuertaActualizacion.PorDefecto().RegistrarVuelo(System.Environment.ProcessId, versionInstalada, TimeSpan.FromSeconds(10));

            if (!resultado.Permitido)

            {

                System.Console.Error.WriteLine($"[update] hay una actualización aplicándose en esta estación; la operación no se inició ({resultado.Motivo}). Reintente en unos segundos.");

                // Exit 45 marks "blocked by an update being applied" so callers can retry, as
                // distinct from 99 for internal errors.
                return 45;

            }

            if (resultado.Vuelo is null)

            {

                // Sin registro de vuelo la corrida sigue; sólo se avisa.

                System.Console.Error.WriteLine($"[update] la corrida sigue SIN registro de vuelo: {resultado.Motivo}");

            }

            // May be null; the finally block tolerates that, and the run goes on without a flight
            // record.
            vueloPuerta = resultado.Vuelo;

        }

        try

        {

            // Runs inside the try so the flight record is released even if the trigger throws.
            DisparadorUpdateOportunista.EjecutarConDefaults(args);

            return await ConstruirHostYCorrer(args);

        }

        finally

        {

            // Releases the flight record on every exit path, including exceptions, so an updater
            // is not left waiting on a run that has finished.
            vueloPuerta?.Dispose();

        }

    }

    /// <summary>
    /// Builds the host and dispatches one command. Every failure becomes exit 99 with a message on
    /// stderr rather than an unhandled exception.
    /// </summary>
    private static async Task<int> ConstruirHostYCorrer(string[] args)

    {

        IHost host;

        try

        {

            host = ConstruirHost(args);

        }

        catch (ConfigArranqueInvalidaException ex)

        {

            // Configuración de arranque no legible (bloqueada, dañada o con contraseña

            // no descifrable). Exit 99.

            System.Console.Error.WriteLine(MensajeErrorArranque(ex));

            // The more specific catch must stay ahead of the generic one, or the message with the
            // chain of causes would be lost.
            return 99;

        }

        catch (Exception ex)

        {

            // appsettings.json malformado u otra excepción al armar el host.

            System.Console.Error.WriteLine(

                $"ERROR INTERNO: no se pudo iniciar la aplicación. Revise el archivo de configuración appsettings.json en {System.AppContext.BaseDirectory} (¿JSON malformado?): {ex.Message}");

            return 99;

        }

        using (host)

        {

            try

            {

                // CliRunner and its dependencies are scoped, so they have to be resolved from a
                // scope and not from the root provider.
                using var scope = host.Services.CreateScope();

                var runner = scope.ServiceProvider.GetRequiredService<CliRunner>();

                return await runner.RunAsync(args);

            }

            catch (Exception ex)

            {

                // Excepción no manejada durante el despacho: registra y retorna 99 en vez

                // de dejar que .NET aborte el proceso.

                var logger = host.Services.GetRequiredService<ILogger<object>>();

                // The host was built successfully, so its logging pipeline is available here,
                // unlike in the build failures above.
                logger.LogError(ex, "Error interno no manejado en CLI");

                System.Console.Error.WriteLine($"ERROR INTERNO: {ex.Message}");

                return 99;

            }

        }

    }

    /// <summary>Línea del banner: la versión instalada seguida de la fecha del build, ambas

    /// tomadas de <see cref="Cfdi.Core.InfoAplicacion"/>. Estático y puro para probarse sin

    /// espiar stdout.</summary>

    internal static string LineaBanner()

        => $"cfdi {Cfdi.Core.InfoAplicacion.Version}  build {Cfdi.Core.InfoAplicacion.FechaBuildTexto}";

    /// <summary>Rótulo para la falla del arranque

    /// (<see cref="ConfigArranqueInvalidaException"/>), con la cadena de causas internas.

    /// Estático para probarse sin capturar stderr.</summary>

    internal static string MensajeErrorArranque(Exception ex)

    {

        var mensaje = $"ERROR INTERNO: no se pudo leer la configuración de C:\\GALSAZO\\Arranque.dbf (¿archivo bloqueado, dañado o contraseña no descifrable?): {ex.Message}";

        var causas = new List<string>();

        // Walks the whole inner-exception chain. For example, A wrapping B wrapping C gives "Causa
        // raíz: B -> C".
        for (var cur = ex.InnerException; cur is not null; cur = cur.InnerException)

        {

            causas.Add(cur.Message);

        }

        return causas.Count == 0 ? mensaje : $"{mensaje} Causa raíz: {string.Join(" -> ", causas)}";

    }

    /// <summary>
    /// Wraps a verb that runs without a host so that an exception becomes exit 99. The name only
    /// labels the stderr message.
    /// </summary>
    internal static async Task<int> EjecutarPreHost(Func<Task<int>> verbo, string nombre)

    {

        try

        {

            return await verbo().ConfigureAwait(false);

        }

        catch (Exception ex)

        {

            // Mismo rol de «captura al tope de Main» que ConstruirHostYCorrer: los verbos

            // pre-host evitan el host y el despacho, así que sin esto una excepción

            // abortaría el proceso en vez de retornar 99 controlado.

            System.Console.Error.WriteLine($"ERROR INTERNO: el verbo '{nombre}' falló: {ex.Message}");

            return 99;

        }

    }

    private static IHost ConstruirHost(string[] args)

        => ArmarBuilder(args).Build();

    /// <summary>Construye el <see cref="IHostBuilder"/> con la configuración, DI y pipeline de

    /// logging del CLI. <paramref name="rutaArranque"/> (null en producción) permite redirigir

    /// la fuente del arranque.</summary>

    internal static IHostBuilder ArmarBuilder(string[] args, string? rutaArranque = null)

        => LoggingArchivoCli.Configurar(Host.CreateDefaultBuilder(args)

            .UseContentRoot(AppContext.BaseDirectory)

            .ConfigureAppConfiguration((ctx, cfg) =>

            {

                var appsettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

                // A null rutaArranque keeps the production source; tests pass a path to redirect
                // it.
                Cli.FuentesConfig.Agregar(cfg, appsettings, rutaArranque);

            })

            .ConfigureServices((ctx, services) => AgregarServiciosDelCli(services, ctx.Configuration)));

    /// <summary>Composition root del CLI: motor Edicom, seguimiento de cancelación y el

    /// runner.</summary>

    internal static void AgregarServiciosDelCli(IServiceCollection services, IConfiguration config, string? envPermitirProduccion = null)

    {

        // Si producción no está habilitada se avisa SIEMPRE por stderr.

        services.AddCfdiMotorEdicom(config, out var produccionPermitida, envPermitirProduccion);

        // produccionPermitida comes from the registration call above, so this check must come
        // after that call.
        if (!produccionPermitida)

        {

            Console.Error.WriteLine("[pac] producción no habilitada (ni env CFDI_PERMITIR_PRODUCCION=1 ni Pac:Edicom:PermitirProduccion=true en appsettings.json); timbrado forzado a sandbox aunque la BD diga en_produccion=1.");

        }

        services.AddScoped<IAutoChequeoBd, AutoChequeoBd>();

        services.Configure<OpcionesSeguimientoCancelacion>(config.GetSection("SeguimientoCancelacion"));

        services.AddScoped<IRepositorioCandidatosCancelacion, SqlRepositorioCandidatosCancelacion>();

        services.AddScoped<IConfirmadorCancelacion, ConfirmadorCancelacion>();

        services.AddScoped<IResolicitanteCancelacion, ResolicitanteCancelacion>();

        services.AddScoped<IServicioSeguimientoCancelacion, ServicioSeguimientoCancelacion>();

        services.AddScoped<ICandadoCicloCancelacion, SqlCandadoCicloCancelacion>();

        services.AddScoped<IEjecutorCicloSeguimiento, EjecutorCicloSeguimiento>();

        services.AddScoped<IServicioAbandonoCancelacion, ServicioAbandonoCancelacion>();

        services.AddScoped<CliRunner>();

    }

}
