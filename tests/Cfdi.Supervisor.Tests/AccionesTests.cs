/*
 * Each test drives the Supervisor main window through Correr on a folio cloned from a seeded
 * factura, so no two tests touch the same rows. The action presses a button, then waits with
 * Esperar until the database or the grid shows the expected change. Correr's timer offers each
 * newest dialog to the responder lambda: returning true marks it handled, and false offers it
 * again on a later tick. Clic posts clicks through BeginInvoke, and Timbrada and Estado read the
 * database through Ejecutar so a wait knows when to end.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;
using Cfdi.Supervisor.Forms;
using static Cfdi.Supervisor.Tests.VentanaEnPrueba;

namespace Cfdi.Supervisor.Tests;

/// <summary>
/// One action per screen, clicked in the main window and answered in the dialogs it opens, against
/// the seeded database and the PAC/SAT stand-in. Each test works its own copy of a seeded factura.
/// </summary>
public sealed class AccionesTests : IClassFixture<VentanaEnPrueba>
{
    [Fact]
    public void Timbrar_confirma_y_timbra_la_fila_local()
    {
        var folio = ClonarFactura();

        // The progress dialog is only closed once its close button is visible; until then the arm
        // returns false and the dialog comes back on the next tick.
        Correr(folio, async form =>
        {
            Pulsar(form, "Timbrar");
            // Ends on the database, not the grid: Timbrada turns true once facturas_cfdi holds a
            // fiscal string for the folio.
            await Esperar(() => Timbrada(folio));
        }, f => f switch
        {
            ConfirmarTimbradoDialog c => Clic(c.BtnConfirmar),
            ProgresoTimbradoDialog p => p.BtnCerrar.Visible && Clic(p.BtnCerrar),
            _ => false,
        });
    }

    [Fact]
    public void Muestra_y_Ver_XML_abren_el_comprobante_timbrado()
    {
        var folio = ClonarTimbrada();
        // The viewers' label reads "UUID " followed by the fiscal value stored for the stamped
        // clone.
        var uuid = "UUID " + Ejecutar("SELECT fiscal FROM facturas_cfdi WHERE factura = @folio", folio);
        var vistos = new List<string>();

        Correr(folio, form =>
        {
            Pulsar(form, "Muestra Factura");
            Pulsar(form, "Ver XML");
            return Task.CompletedTask;
        }, f =>
        {
            // Each window ends on its UUID or on the error it read instead.
            var estado = Controles<Label>(f).Select(l => l.Text).FirstOrDefault(t => t == uuid || t.StartsWith("Error", StringComparison.Ordinal));
            // No matching label yet means the window is still loading, so it is left for a later
            // tick.
            if (estado is null)
            {
                return false;
            }

            vistos.Add(f.GetType().Name + " " + estado);
            f.Close();
            return true;
        });

        // Both windows must be seen in this order, each ending on the same UUID rather than an
        // error.
        Assert.Equal([nameof(VisorComprobanteForm) + " " + uuid, nameof(VerXmlForm) + " " + uuid], vistos);
    }

    [Fact]
    public void Consultar_SAT_marca_vigente_la_fila_timbrada()
    {
        var folio = ClonarTimbrada();

        Correr(folio, async form =>
        {
            Pulsar(form, "Consultar SAT");
            // Polls the SAT column of the folio's row until the consultation writes Vigente into
            // it.
            await Esperar(() => Fila(form, folio)!.Cells[GridCfdis.IndiceColumnaSat].Value as string == "Vigente");
        }, f => f is ProgresoOperacionDialog p && p.BtnCerrar.Visible && Clic(p.BtnCerrar));
    }

    [Fact]
    public void Cancelar_en_SAT_cancela_lo_que_el_ERP_ya_dio_por_cancelado()
    {
        // A copy of the export 1003, which SAT cancels without the receiver's acceptance.
        var folio = ClonarTimbrada(1003);
        // A stamped factura that the ERP marks cancelled is what the cancellation check
        // classifies.
        Ejecutar("UPDATE facturas_clientes SET estado_actual = 'Cancelada' WHERE factura = @folio", folio);
        string? resultado = null;

        Correr(folio, async form =>
        {
            Pulsar(form, "Verificar cancelaciones");
            // The context menu's Cancelar en SAT acts on the selected row, so the test waits until
            // that row is classified before opening the menu.
            await Esperar(() => form.Grid.ClasificacionDe(TipoComprobante.Factura, folio) == ClasificacionCancelacion.ExposicionLegal);
            var menu = form.Grid.Grid.ContextMenuStrip!;
            menu.Show(form.Grid.Grid, Point.Empty);
            menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Cancelar en SAT").PerformClick();
            await Esperar(() => resultado is not null);
        }, f => f switch
        {
            MotivoCancelacionDialog m => Clic(m.BtnAceptar),
            ConfirmarCancelacionDialog c => Clic(c.BtnConfirmar),
            ProgresoOperacionDialog { Text: "Cancelar en SAT" } p when p.BtnCerrar.Visible
                => (resultado = (string)p.GridResumen.Rows[0].Cells[1].Value) is not null && Clic(p.BtnCerrar),
            ProgresoOperacionDialog p => p.BtnCerrar.Visible && Clic(p.BtnCerrar),
            _ => false,
        });

        Assert.Equal("OK", resultado);
    }

    [Fact]
    public void Cambiar_fecha_escribe_la_fecha_nueva()
    {
        var folio = ClonarFactura();

        Correr(folio, async form =>
        {
            var antes = ((CfdiResumenDto)Fila(form, folio)!.Tag).Fecha;
            Pulsar(form, "Cambiar fecha CFDI");
            // The row shows the new date once the window reloads after its closing message box;
            // closing the window while that box's loop runs would leave Run waiting.
            await Esperar(() => Fila(form, folio)?.Tag is CfdiResumenDto d && d.Fecha != antes);
        }, f => f is CambiarFechaDialog d && Clic(d.BtnAceptar));

        // The date written must fall within the last five minutes of local time.
        var fecha = (DateTime)Ejecutar("SELECT fecha_cfdi FROM facturas_clientes WHERE factura = @folio", folio)!;
        Assert.InRange(fecha, DateTime.Now.AddMinutes(-5), DateTime.Now);
    }

    [Fact]
    public void Errores_de_timbrado_reintenta_la_fila_elegida()
    {
        var folio = ClonarFactura();
        // @ahora comes from Ejecutar's second parameter; the row gives the errors window an entry
        // for this folio to retry.
        Ejecutar("INSERT INTO errores_timbrado (folio, tipo_proceso, clasificacion, fecha_registro, errores) VALUES (@folio, 'Factura', 'Error de sellado', @ahora, 'Contraseña del CSD incorrecta')", folio);

        Correr(folio, async form =>
        {
            Pulsar(form, "Errores de timbrado");
            await Esperar(() => Timbrada(folio));
        }, f => f switch
        {
            ErroresTimbradoForm e => Elegir(e.Grid, r => r.Tag is ErrorTimbradoResumenDto d && d.Folio == folio) && Clic(e.BtnReintentar),
            ConfirmarTimbradoDialog c => Clic(c.BtnConfirmar),
            ProgresoTimbradoDialog p => p.BtnCerrar.Visible && Clic(p.BtnCerrar),
            _ => false,
        });
    }

    [Fact]
    public void Cancelaciones_abandona_la_cancelacion_que_el_monitor_adopto()
    {
        var folio = ClonarTimbrada();
        Ejecutar("UPDATE facturas_clientes SET estado_actual = 'Cancelada' WHERE factura = @folio", folio);
        var pedido = false;

        Correr(folio, async form =>
        {
            // The monitor's first check adopts the ERP's cancellation into the tracking log.
            await Esperar(() => Estado(folio) is not null);
            Pulsar(form, "Cancelaciones");
        }, f =>
        {
            switch (f)
            {
                // Once the log reads ABANDONADA, the window is closed and counted as answered.
                case CancelacionesForm c when Estado(folio) == "ABANDONADA":
                    c.Close();
                    return true;
                // pedido stops a second click on later ticks. Returning false keeps the window
                // offered so the first case can close it after the state changes.
                case CancelacionesForm c when !pedido && Elegir(c.Grid, r => r.Tag is SeguimientoCancelacion s && s.Folio == folio):
                    pedido = Clic(c.BtnAbandonar);
                    return false;
                case NotaAbandonoDialog n:
                    // The only multiline text box is the note, filled before Aceptar.
                    Controles<TextBox>(n).Single(t => t.Multiline).Text = "El receptor no aceptó la cancelación.";
                    return Clic(n.BtnAceptar);
                default:
                    return false;
            }
        });

        Assert.Equal("ABANDONADA", Estado(folio));
    }

    /// <summary>
    /// ExecuteScalar gives null for no row and DBNull for a null column, and neither is a string.
    /// </summary>
    private static bool Timbrada(int folio)
        => Ejecutar("SELECT fiscal FROM facturas_cfdi WHERE factura = @folio", folio) is string;

    private static string? Estado(int folio)
        => Ejecutar("SELECT estado FROM cfdi_cancelacion_seguimiento WHERE tipo = 'F' AND folio = @folio", folio) as string;

    // Clicked from the message loop, not from the timer that answers dialogs: a click that opens a
    // modal dialog would otherwise hold that timer inside its own tick.
    private static bool Clic(Button boton)
    {
        boton.BeginInvoke(new Action(boton.PerformClick));
        // Returns true so it can end the && chains in the responders.
        return true;
    }

    private static bool Elegir(DataGridView grid, Func<DataGridViewRow, bool> cual)
    {
        // False when the grid has no such row yet, so callers can retry on a later tick.
        var fila = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(cual);
        if (fila is null)
        {
            return false;
        }

        // Clearing first leaves only the chosen row selected.
        grid.ClearSelection();
        fila.Selected = true;
        return true;
    }
}
