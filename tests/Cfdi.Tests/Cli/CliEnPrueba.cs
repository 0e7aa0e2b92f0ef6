using Cfdi.Cli.Cli;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace Cfdi.Tests.Cli;

/// <summary>
/// Runs a <c>cfdi</c> command as the program does after its start gate: the host that
/// <c>Program.ArmarBuilder</c> builds (appsettings.json, the start file, <c>CFDI_</c> variables)
/// and its <see cref="CliRunner"/> from a scope, against the seeded database and a PAC/SAT stand-in
/// started here on a free port.
/// </summary>
internal static class CliEnPrueba
{
    internal const string CadenaPg = "Host=127.0.0.1;Port=55432;Database=erp;Username=cfdi;Password=cfdi";

    private static readonly string Directorio = Directory.CreateTempSubdirectory("cfdi-cli").FullName;
    private static readonly Lazy<Task<WebApplication>> Servidor = new(IniciarServidorAsync);

    internal static string Almacen => Path.Combine(Directorio, "almacen");

    /// <summary>The stand-in is up and the variables point at it.</summary>
    internal static Task Listo => Servidor.Value;

    private static async Task<WebApplication> IniciarServidorAsync()
    {
        var app = ServidorPac.Programa.CrearServidorPac(
            ["--ServidorPac:Url=http://127.0.0.1:0", $"--ServidorPac:DirectorioDatos={Path.Combine(Directorio, "pac")}"]);
        await app.StartAsync();
        var url = app.Urls.First();
        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__EndpointProduccion", url + "/EdiwinWS/services/CFDi");
        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__EndpointPruebas", url + "/EdiwinWS/services/CFDi");
        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__DirectorioVolcadoCancelacion", Path.Combine(Directorio, "volcado"));
        Environment.SetEnvironmentVariable("CFDI_Sat__UrlConsulta", url + "/ConsultaCFDIService.svc");
        Environment.SetEnvironmentVariable("CFDI_Cfdi__Almacen__DirectorioBase", Almacen);
        Environment.SetEnvironmentVariable("CFDI_LOGS_DIR", Path.Combine(Directorio, "logs"));
        return app;
    }

    internal static async Task<(int Codigo, string Salida, string Error)> CorrerAsync(params string[] args)
    {
        await Servidor.Value;
        var (salida, error) = (new StringWriter(), new StringWriter());
        var (salidaAnterior, errorAnterior) = (Console.Out, Console.Error);
        Console.SetOut(salida);
        Console.SetError(error);
        try
        {
            using var host = Cfdi.Cli.Program.ArmarBuilder(args).Build();
            using var scope = host.Services.CreateScope();
            var codigo = await scope.ServiceProvider.GetRequiredService<CliRunner>().RunAsync(args);
            return (codigo, salida.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(salidaAnterior);
            Console.SetError(errorAnterior);
        }
    }

    /// <summary>
    /// Points an endpoint setting (<c>EndpointPruebas</c> or <c>EndpointProduccion</c>) at a second
    /// PAC stand-in with its own empty state and the options given, until disposed.
    /// </summary>
    internal static async Task<IAsyncDisposable> OtroPacAsync(string endpoint, params string[] opciones)
    {
        await Listo;
        var app = ServidorPac.Programa.CrearServidorPac(
        [
            "--ServidorPac:Url=http://127.0.0.1:0",
            $"--ServidorPac:DirectorioDatos={Directory.CreateTempSubdirectory("cfdi-pac-otro").FullName}",
            .. opciones,
        ]);
        await app.StartAsync();
        var variable = "CFDI_Pac__Edicom__" + endpoint;
        var anterior = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, app.Urls.First() + "/EdiwinWS/services/CFDi");
        return new Restaurar(async () =>
        {
            Environment.SetEnvironmentVariable(variable, anterior);
            await app.DisposeAsync();
        });
    }

    private sealed class Restaurar(Func<ValueTask> accion) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => accion();
    }

    /// <summary>The receiver's answer (acepta or rechaza) to a factura's pending cancellation, given at the stand-in.</summary>
    internal static async Task ResponderReceptorAsync(int folio, string respuesta)
    {
        var uuid = await LeerAsync($"SELECT fiscal FROM facturas_cfdi WHERE factura = {folio}");
        using var http = new HttpClient();
        (await http.PostAsync($"{(await Servidor.Value).Urls.First()}/receptor/{uuid}?respuesta={respuesta}", null)).EnsureSuccessStatusCode();
    }

    /// <summary>One value read from the seeded database.</summary>
    internal static async Task<object?> LeerAsync(string sql)
    {
        await using var cn = new NpgsqlConnection(CadenaPg);
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, cn);
        return await cmd.ExecuteScalarAsync();
    }

    /// <summary>
    /// A copy of a seeded factura (header and lines) under a new folio, with the header columns
    /// given changed, so a test stamps or breaks a folio no other test uses.
    /// </summary>
    internal static async Task<int> ClonarFacturaAsync(int origen, string cambios = "{}")
    {
        var folio = Random.Shared.Next(10_000, 99_999);
        await using var cn = new NpgsqlConnection(CadenaPg);
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand("""
            INSERT INTO facturas_clientes SELECT (jsonb_populate_record(f, jsonb_build_object('factura', @folio, 'fiscal', 'A' || @folio) || @cambios::jsonb)).* FROM facturas_clientes f WHERE factura = @origen;
            INSERT INTO detalles_facturas_clientes SELECT (jsonb_populate_record(d, jsonb_build_object('factura', @folio))).* FROM detalles_facturas_clientes d WHERE factura = @origen;
            """, cn);
        cmd.Parameters.AddWithValue("folio", folio);
        cmd.Parameters.AddWithValue("origen", origen);
        cmd.Parameters.AddWithValue("cambios", cambios);
        await cmd.ExecuteNonQueryAsync();
        return folio;
    }
}
