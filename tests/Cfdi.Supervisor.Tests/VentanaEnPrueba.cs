using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;
using Cfdi.Supervisor.Forms;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Cfdi.Supervisor.Tests;

/// <summary>
/// The Supervisor's main window as <c>Program</c> builds it (appsettings.json, <c>CFDI_</c>
/// variables, <see cref="Program.ConstruirServicios"/>) against the seeded database and the PAC/SAT
/// stand-in, which a net48 test can't host: it runs as its own process on a free port for the
/// test class. The dialogs the window opens are answered by the test.
/// </summary>
public sealed class VentanaEnPrueba : IDisposable
{
    internal const string CadenaPg = "Host=127.0.0.1;Port=55432;Database=erp;Username=cfdi;Password=cfdi";

    private readonly Process _pac;
    private readonly string _datos = Path.Combine(Path.GetTempPath(), "supervisor-pac-" + Guid.NewGuid().ToString("N"));

    public VentanaEnPrueba()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // bin/<Configuración>/net48 of this project; the stand-in is built beside it by the solution.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var dll = Path.Combine(bin.FullName, "..", "..", "..", "..", "..", "stubs", "ServidorPac", "bin", bin.Parent!.Name, "net10.0", "ServidorPac.dll");
        _pac = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --ServidorPac:Url={url} \"--ServidorPac:DirectorioDatos={_datos}\"") { UseShellExecute = false })!;
        for (var i = 0; ; i++)
        {
            try
            {
                using var sonda = new TcpClient("127.0.0.1", new Uri(url).Port);
                break;
            }
            catch (SocketException) when (i < 100 && !_pac.HasExited)
            {
                Thread.Sleep(100);
            }
        }

        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__EndpointProduccion", url + "/EdiwinWS/services/CFDi");
        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__EndpointPruebas", url + "/EdiwinWS/services/CFDi");
        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__DirectorioVolcadoCancelacion", Path.Combine(_datos, "volcado"));
        Environment.SetEnvironmentVariable("CFDI_Sat__UrlConsulta", url + "/ConsultaCFDIService.svc");
        Environment.SetEnvironmentVariable("CFDI_Cfdi__Almacen__DirectorioBase", Path.Combine(_datos, "almacen"));
    }

    /// <summary>
    /// Opens the window, waits for the issuer to load, picks it with every state shown and waits for
    /// <paramref name="folio"/>'s row, selects it and runs <paramref name="accion"/>. Each form the
    /// window opens goes, while it is the newest, to <paramref name="responder"/> until it answers
    /// true; message boxes are closed.
    /// </summary>
    internal static void Correr(int folio, Func<MainForm, Task> accion, Func<Form, bool> responder)
    {
        using var servicios = Program.ConstruirServicios(Program.LeerConfiguracion());
        using var form = new MainForm(servicios);
        var atendidos = new HashSet<Form>();
        using var reloj = new System.Windows.Forms.Timer { Interval = 100 };
        reloj.Tick += (_, _) =>
        {
            // Only the newest form can act: a form under a modal dialog ignores Close.
            var f = Application.OpenForms.Cast<Form>().LastOrDefault();
            if (f is null || f == form || !f.Visible || atendidos.Contains(f))
            {
                return;
            }

            if (f.GetType().Name == "MessageBoxForm")
            {
                f.Close();
                atendidos.Add(f);
            }
            else if (responder(f))
            {
                atendidos.Add(f);
            }
        };

        Exception? fallo = null;
        form.Shown += async (_, _) =>
        {
            try
            {
                reloj.Start();
                await Esperar(() => form.Filtros.Empresas.Count > 0);
                Controles<ComboBox>(form.Filtros).Single().SelectedIndex = 1;
                Controles<RadioButton>(form.Filtros).Single(r => r.Text == "Todos").Checked = true;
                Controles<CheckBox>(form.Filtros).Single(c => c.Text == "Incluir canceladas").Checked = true;
                await Esperar(() => Fila(form, folio) is not null);
                form.Grid.Grid.ClearSelection();
                Fila(form, folio)!.Selected = true;
                await accion(form);
            }
            catch (Exception ex)
            {
                fallo = ex;
            }
            finally
            {
                // Mono ignores Close on a disabled window: the dialogs it opened go first.
                for (var i = 0; i < 100 && (!form.Enabled || Application.OpenForms.Count > 1); i++)
                {
                    await Task.Delay(100);
                }

                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    f.Close();
                }

                form.Enabled = true;
                form.Close();
            }
        };
        Application.Run(form);
        if (fallo is not null)
        {
            ExceptionDispatchInfo.Capture(fallo).Throw();
        }
    }

    /// <summary>The form's button with this text, clicked.</summary>
    internal static void Pulsar(Control raiz, string texto) => Controles<Button>(raiz).Single(b => b.Text == texto).PerformClick();

    internal static IEnumerable<T> Controles<T>(Control raiz) where T : Control
        => raiz.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(Controles<T>(c)));

    internal static DataGridViewRow? Fila(MainForm form, int folio)
        => form.Grid.Grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is CfdiResumenDto d && d.Folio == folio);

    internal static async Task Esperar(Func<bool> condicion)
    {
        var reloj = Stopwatch.StartNew();
        while (!condicion())
        {
            if (reloj.Elapsed > TimeSpan.FromSeconds(40))
            {
                throw new TimeoutException("La ventana no llegó al estado esperado.");
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// A copy of a seeded factura (1001 unless another is given; header and lines) under a new folio,
    /// not stamped, so a test works a folio no other test uses.
    /// </summary>
    internal static int ClonarFactura(int origen = 1001)
    {
        var folio = new Random().Next(100_000, 999_999);
        Ejecutar($"""
            INSERT INTO facturas_clientes SELECT (jsonb_populate_record(f, jsonb_build_object('factura', @folio, 'fiscal', 'A' || @folio, 'tiene_cfd', false, 'fecha_cfdi', null, 'factura_xml', null))).* FROM facturas_clientes f WHERE factura = {origen};
            INSERT INTO detalles_facturas_clientes SELECT (jsonb_populate_record(d, jsonb_build_object('factura', @folio))).* FROM detalles_facturas_clientes d WHERE factura = {origen};
            """, folio);
        return folio;
    }

    /// <summary>A clone stamped through the core's facade, as the CLI stamps it.</summary>
    internal static int ClonarTimbrada(int origen = 1001)
    {
        var folio = ClonarFactura(origen);
        using var servicios = Program.ConstruirServicios(Program.LeerConfiguracion());
        using var scope = servicios.CreateScope();
        var r = scope.ServiceProvider.GetRequiredService<IFachadaTimbrado>().TimbrarAsync(TipoComprobante.Factura, folio).GetAwaiter().GetResult();
        Assert.True(r.Uuid is not null, r.MensajeError);
        return folio;
    }

    internal static object? Ejecutar(string sql, int folio)
    {
        using var cn = new NpgsqlConnection(CadenaPg);
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("folio", folio);
        cmd.Parameters.AddWithValue("ahora", DateTime.Now);
        return cmd.ExecuteScalar();
    }

    public void Dispose()
    {
        _pac.Kill();
        _pac.WaitForExit();
        _pac.Dispose();
        Directory.Delete(_datos, recursive: true);
    }
}
