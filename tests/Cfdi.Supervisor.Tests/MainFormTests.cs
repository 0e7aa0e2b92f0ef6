using System.Diagnostics;
using Cfdi.Supervisor.Forms;

namespace Cfdi.Supervisor.Tests;

public sealed class MainFormTests
{
    // Needs the stand-in database (scripts/db.sh start) with its seeded issuer and CFDIs.
    [Fact]
    public void Al_abrir_carga_los_emisores_y_llena_el_grid_desde_la_base()
    {
        using var servicios = Program.ConstruirServicios(Program.LeerConfiguracion());
        using var form = new MainForm(servicios);
        var filas = 0;
        form.Shown += async (_, _) =>
        {
            // Opening loads the issuers with "all issuers" selected, which reloads the grid.
            var reloj = Stopwatch.StartNew();
            while (form.Grid.Filas.Count == 0 && reloj.Elapsed < TimeSpan.FromSeconds(30))
            {
                await Task.Delay(100);
            }

            filas = form.Grid.Filas.Count;
            form.Close();
        };

        Application.Run(form);

        Assert.True(form.Filtros.Empresas.Count > 0, form.LblEstado.Text);
        Assert.True(filas > 0, form.LblEstado.Text);
    }
}
