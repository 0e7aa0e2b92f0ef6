/*
 * Shows the pending cancellation follow-ups of one issuer in a read-only grid, with a summary
 * notice above it and abandon and retro-sweep actions below. Construction only builds the layout.
 * The Shown event starts CargarAsync. Each action resolves its service from a new scope, reports
 * the outcome in the status label and a message box, then calls CargarAsync again. Each grid row
 * carries its SeguimientoCancelacion in Tag. FilaSeleccionada reads it back, so the abandon button
 * works only on a real tracked row.
 */
namespace Cfdi.Supervisor.Forms;

using System.Globalization;
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Servicios;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Pantalla de seguimiento de cancelaciones del emisor: las filas pendientes de la bitácora
/// (<see cref="IRepositorioSeguimientoCancelacion.ListarPendientesAsync"/>) con su aviso, el
/// abandono de una fila (<see cref="NotaAbandonoDialog"/>) y el barrido retro contra el SAT
/// (<see cref="RangoFechasBarridoRetroDialog"/>), con los mismos servicios que los verbos
/// <c>cancelacion abandonar</c> y <c>cancelacion retro</c> del CLI.
/// </summary>
internal sealed class CancelacionesForm : Form
{
    /// <summary>
    /// Root provider. Every load and action creates and disposes its own scope, so scoped
    /// repositories and services live only for that one call.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly string _rfcEmisor;
    private readonly DataGridView _grid;
    private readonly Label _lblAviso;
    private readonly Label _lblEstado;

    /// <param name="sp">Proveedor raíz; cada acción abre su propio alcance.</param>
    /// <param name="rfcEmisor">Emisor cuyas cancelaciones se listan y se auditan.</param>
    public CancelacionesForm(IServiceProvider sp, string rfcEmisor)
    {
        ArgumentNullException.ThrowIfNull(sp);
        // The issuer RFC must be non-blank because it filters the bitácora rows and is the issuer
        // passed to the retro sweep.
        ArgumentException.ThrowIfNullOrWhiteSpace(rfcEmisor);
        _sp = sp;
        _rfcEmisor = rfcEmisor;

        Text = $"Cancelaciones — {rfcEmisor}";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Estilos.Fondo;
        Font = Estilos.Base();
        ClientSize = new Size(1000, 600);
        MinimumSize = new Size(760, 460);

        _lblAviso = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        Estilos.EstadoAviso(_lblAviso, "Leyendo la bitácora…");

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Estilos.Superficie,
            BorderStyle = BorderStyle.None,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EnableHeadersVisualStyles = false,
            Font = Estilos.Base(),
        };
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Estilos.Fondo;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Estilos.Tenue;
        _grid.ColumnHeadersDefaultCellStyle.Font = Estilos.Negrita();
        _grid.GridColor = Estilos.Borde;
        // The header order must match the order of values passed to Rows.Add in CargarAsync. With
        // Fill sizing, the weights split the width in proportion, so "Último error" gets 200/990
        // of it.
        foreach (var (titulo, peso) in new[]
        {
            ("Tipo", 80f), ("Folio", 60f), ("Receptor", 110f), ("Estado", 100f), ("Solicitada", 110f),
            ("Plazo", 110f), ("SAT", 150f), ("Consultas", 70f), ("Último error", 200f),
        })
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = titulo, FillWeight = peso });
        }

        // The abandon button follows the selection, so it is enabled only while a row with a
        // tracking Tag is selected.
        _grid.SelectionChanged += (_, _) => BtnAbandonar.Enabled = FilaSeleccionada is not null;

        _lblEstado = new Label { ForeColor = Estilos.Tenue, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 10, 0, 0) };
        BtnAbandonar = new Button { Text = "Abandonar…", Width = 140, Height = 34, Enabled = false };
        Estilos.Peligro(BtnAbandonar);
        BtnAbandonar.Click += async (_, _) => await OnAbandonarClickAsync().ConfigureAwait(true);
        BtnBarridoRetro = new Button { Text = "Barrido retro…", Width = 160, Height = 34 };
        Estilos.Secundaria(BtnBarridoRetro);
        BtnBarridoRetro.Click += async (_, _) => await OnBarridoRetroClickAsync().ConfigureAwait(true);
        // DialogResult.Cancel closes the modal form without a click handler. Setting CancelButton
        // later makes Escape do the same.
        var btnCerrar = new Button { Text = "Cerrar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        Estilos.Secundaria(btnCerrar);

        // With RightToLeft flow the first control added sits at the right edge. The order is
        // Cerrar rightmost, then Abandonar, then Barrido retro, with the status label at the far
        // left.
        var botones = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
        botones.Controls.Add(btnCerrar);
        botones.Controls.Add(BtnAbandonar);
        botones.Controls.Add(BtnBarridoRetro);
        botones.Controls.Add(_lblEstado);

        var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16), BackColor = Estilos.Fondo };
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.Controls.Add(_lblAviso, 0, 0);
        raiz.Controls.Add(_grid, 0, 1);
        raiz.Controls.Add(botones, 0, 2);
        Controls.Add(raiz);
        CancelButton = btnCerrar;

        // Loading waits for Shown so the window is already visible with the "Leyendo" notice while
        // the query runs. ConfigureAwait(true) keeps the grid updates on the UI thread.
        Shown += async (_, _) => await CargarAsync().ConfigureAwait(true);
    }

    /// <summary>Filas pendientes del emisor, en el orden de la bitácora (plazo más cercano primero).</summary>
    internal IReadOnlyList<SeguimientoCancelacion> Filas { get; private set; } = Array.Empty<SeguimientoCancelacion>();

    internal Button BtnAbandonar { get; }

    internal Button BtnBarridoRetro { get; }

    internal Label LblAviso => _lblAviso;

    internal Label LblEstado => _lblEstado;

    internal DataGridView Grid => _grid;

    /// <summary>
    /// MultiSelect is off, so at most one row is selected. A row whose Tag is not a
    /// SeguimientoCancelacion yields null.
    /// </summary>
    private SeguimientoCancelacion? FilaSeleccionada =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as SeguimientoCancelacion : null;

    /// <summary>
    /// Aviso de las cancelaciones pendientes: cuántas hay, cuánto lleva esperando la más antigua,
    /// cuántas vencen pronto y en cuántas falló la consulta al SAT. Los conteos en cero se omiten.
    /// </summary>
    public static string TextoAviso(int pendientes, TimeSpan? maxEspera, int porVencer, int fallidos)
    {
        // The count part is always present, and zero counts add nothing. For example, (3, 50 h, 1,
        // 0) gives "3 cancelación(es) pendiente(s) · la más antigua espera 2 d 2 h · 1 por vencer
        // en 24 h". The N0 format uses the current culture.
        var partes = new List<string>
        {
            pendientes == 0 ? "Sin cancelaciones pendientes" : $"{pendientes:N0} cancelación(es) pendiente(s)",
        };
        // A wait time is ignored when there are no pending rows, so the text for zero never
        // mentions a wait.
        if (pendientes > 0 && maxEspera is { } espera)
        {
            partes.Add("la más antigua espera " + Duracion(espera));
        }

        if (porVencer > 0)
        {
            partes.Add($"{porVencer:N0} por vencer en 24 h");
        }

        if (fallidos > 0)
        {
            partes.Add($"{fallidos:N0} consulta(s) al SAT fallida(s)");
        }

        return string.Join(" · ", partes);
    }

    /// <summary>Relee los pendientes del emisor y repinta el grid y el aviso.</summary>
    internal async Task CargarAsync()
    {
        try
        {
            // The scope is disposed only after the awaited query completes, when the try block
            // ends.
            using var scope = _sp.CreateScope();
            var pendientes = await scope.ServiceProvider.GetRequiredService<IRepositorioSeguimientoCancelacion>()
                .ListarPendientesAsync(CancellationToken.None).ConfigureAwait(true);
            // The repository returns pending rows for every issuer. Filtering ignores case and
            // keeps the repository's order.
            Filas = pendientes.Where(p => string.Equals(p.RfcEmisor, _rfcEmisor, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception ex)
        {
            // Filas is assigned only after a successful read. On failure the previous rows and
            // grid stay as they were, and only the notice changes.
            Estilos.EstadoAviso(_lblAviso, "No se pudo leer la bitácora de cancelaciones: " + ex.Message);
            return;
        }

        _grid.Rows.Clear();
        foreach (var s in Filas)
        {
            // Rows.Add returns the new row's index, which is used to attach the tracking object.
            // The SAT cell joins only the non-blank SAT state and cancellation status, so it is
            // empty when both are blank.
            var i = _grid.Rows.Add(
                GridCfdis.EtiquetaTipo(s.Tipo),
                GridCfdis.FormatearFolio(s.Folio),
                s.RfcReceptor,
                MapeoEstadoSeguimiento.ATexto(s.Estado),
                Fecha(s.SolicitadaUtc),
                Fecha(s.PlazoLimiteUtc),
                string.Join(" · ", new[] { s.SatEstado, s.SatEstatusCancelacion }.Where(t => !string.IsNullOrWhiteSpace(t))),
                s.Consultas.ToString("N0", CultureInfo.InvariantCulture),
                s.UltimoError ?? string.Empty);
            _grid.Rows[i].Tag = s;
        }

        // Clearing the selection after a reload means no row is preselected, and an abandon always
        // needs an explicit choice.
        _grid.ClearSelection();
        BtnAbandonar.Enabled = false;

        // Same measures as the monitor strip (MainForm.TextoAvisoMonitor), taken from the rows:
        // a failed SAT query leaves its error on the row.
        var ahora = DateTime.UtcNow;
        // Rows without a request date are left out of the wait. If none have one, null is passed
        // and the wait part is dropped.
        var esperas = Filas.Where(p => p.SolicitadaUtc.HasValue).Select(p => ahora - p.SolicitadaUtc!.Value).ToList();
        // Only deadlines still in the future and within the threshold count. Deadlines already
        // past are not counted as "por vencer".
        var porVencer = Filas.Count(p => p.PlazoLimiteUtc is { } plazo && plazo > ahora && plazo - ahora <= MainForm.UmbralPorVencerAviso);
        // A row counts as failed when UltimoError is non-null, even if it is an empty string.
        Estilos.EstadoAviso(_lblAviso, TextoAviso(
            Filas.Count, esperas.Count > 0 ? esperas.Max() : null, porVencer, Filas.Count(p => p.UltimoError is not null)));
    }

    /// <summary>«Abandonar…»: la nota obligatoria y el abandono de la fila seleccionada.</summary>
    internal async Task OnAbandonarClickAsync()
    {
        // A null check is needed because this internal method can be called with nothing selected.
        // The button state alone does not guard it.
        var fila = FilaSeleccionada;
        if (fila is null)
        {
            return;
        }

        using var dialogo = new NotaAbandonoDialog();
        // Cancelling the note dialog leaves everything untouched and skips the reload.
        if (dialogo.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        ResultadoAbandono r;
        try
        {
            using var scope = _sp.CreateScope();
            r = await scope.ServiceProvider.GetRequiredService<IServicioAbandonoCancelacion>()
                .AbandonarAsync(fila.Tipo, fila.Folio, dialogo.Usuario, dialogo.Nota, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // An exception becomes a non-abandoned result carrying the exception message. It then
            // takes the same reporting path, with a warning icon.
            r = new ResultadoAbandono(false, false, ex.Message, null);
        }

        _lblEstado.Text = $"{GridCfdis.EtiquetaTipo(fila.Tipo)} {GridCfdis.FormatearFolio(fila.Folio)}: {r.Mensaje}";
        MessageBox.Show(this, _lblEstado.Text, "Abandonar seguimiento", MessageBoxButtons.OK,
            r.Abandonada ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        // The grid reloads whatever the outcome, so an abandoned row disappears from the pending
        // list.
        await CargarAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// «Barrido retro…»: audita contra el SAT lo que el ERP ya dio por cancelado en el rango elegido
    /// (<see cref="ClaseCicloSeguimiento.Retro"/>, sin llamar al PAC).
    /// </summary>
    internal async Task OnBarridoRetroClickAsync()
    {
        // The dialog opens with the default range that UniversoSeguimientoCancelacion computes
        // from the local date.
        var (desde, hasta) = UniversoSeguimientoCancelacion.Rango(DateTime.Today);
        using var dialogo = new RangoFechasBarridoRetroDialog(desde, hasta);
        if (dialogo.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // As the CLI's retro verb: equal days are one day, only a reversed range is refused.
        if (dialogo.Hasta <= dialogo.Desde)
        {
            MessageBox.Show(this, "«Hasta» no puede ser anterior a «Desde».", "Barrido retro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Disabling the whole form blocks a second sweep or closing the window while the audit
        // runs. The finally block re-enables it even when the call throws.
        Enabled = false;
        _lblEstado.Text = "Auditando contra el SAT…";
        string mensaje;
        try
        {
            using var scope = _sp.CreateScope();
            var r = await scope.ServiceProvider.GetRequiredService<IEjecutorCicloSeguimiento>()
                .EjecutarAsync(ClaseCicloSeguimiento.Retro, _rfcEmisor, dialogo.Desde, dialogo.Hasta, forzar: true, tipos: null, CancellationToken.None)
                .ConfigureAwait(true);
            // Summary counts appear only for the Ejecutado outcome. Any other outcome shows the
            // executor's own message.
            mensaje = r.Desenlace == DesenlaceEjecucionCiclo.Ejecutado
                ? $"Barrido retro: revisados {r.Resumen.Revisados:N0}, transiciones {r.Resumen.Transiciones:N0}, " +
                  $"adoptados {r.Resumen.Adoptados:N0}, fallidos {r.Resumen.Fallidos:N0}."
                : "Barrido retro no corrió: " + r.Mensaje;
        }
        catch (Exception ex)
        {
            mensaje = "Barrido retro falló: " + ex.Message;
        }
        finally
        {
            Enabled = true;
        }

        // Success and failure both end here: status label, message box, then a reload to show any
        // transitions.
        _lblEstado.Text = mensaje;
        MessageBox.Show(this, mensaje, "Barrido retro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        await CargarAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Missing dates show as an em dash. UTC values are converted to local time before formatting.
    /// </summary>
    private static string Fecha(DateTime? utc) => utc is { } f ? CambiarFechaDialog.FormatearConHora(f.ToLocalTime()) : "—";

    // "3 d 4 h", "5 h 12 min" or "12 min": the two largest units are enough for an operator.
    private static string Duracion(TimeSpan t)
    {
        // Only the two largest units are kept, truncated toward zero. For example, 50 h 30 min
        // gives TotalDays 2.1, which prints "2 d 2 h".
        if (t.TotalDays >= 1)
        {
            return $"{(int)t.TotalDays} d {t.Hours} h";
        }

        // 5 h 12 min prints "5 h 12 min". A negative span, such as a request date in the future,
        // fails both checks and is clamped to "0 min".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{Math.Max(0, (int)t.TotalMinutes)} min";
    }
}
