/*
 * Shows a list of stamping (timbrado) errors that was loaded once, filters it in memory, and lets
 * the user retry one of them. The errors passed to the constructor never change. Each text change
 * rebuilds the grid from them and stores each error in its row's Tag. FilaSeleccionada and
 * FilasVisibles read the errors back from those Tags. The selection updates the detail box and the
 * retry button. Reintentar fills ReintentarObjetivo and closes the dialog with OK, while Cerrar
 * closes it with Cancel and leaves the property null.
 */
using System.Globalization;
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Supervisor.Servicios;

namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Grid de los errores de timbrado, los procesos de <b>cancelación</b> incluidos. El filtro del texto libre recorta por
/// <see cref="ErrorTimbradoResumenDto.Clasificacion"/> y <see cref="ErrorTimbradoResumenDto.Mensaje"/> sobre lo ya
/// cargado. Selección → <see cref="ReintentarObjetivo"/> para disparar de nuevo el timbrado.
/// </summary>
internal sealed class ErroresTimbradoForm : Form
{
    /// <summary>
    /// A fixed es-MX culture keeps folio grouping independent of the machine's culture, so 12345 is
    /// always shown as "12,345".
    /// </summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    private readonly IReadOnlyList<ErrorTimbradoResumenDto> _todos;
    private readonly DataGridView _grid;
    private readonly TextBox _filtro;
    private readonly TextBox _detalle;
    private readonly Label _lblAlcance;

    public ErroresTimbradoForm(IReadOnlyList<ErrorTimbradoResumenDto> errores)
    {
        // A null list becomes an empty array, so filtering and the count label still work and show
        // "0 error(es)".
        _todos = errores ?? Array.Empty<ErrorTimbradoResumenDto>();

        Text = $"Errores de timbrado — exe {InfoBuild.Sello()}";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Estilos.Fondo;
        Font = Estilos.Base();
        ClientSize = new Size(1000, 680);
        MinimumSize = new Size(760, 520);

        var raiz = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The bottom row is fixed at 200 px for the detail box and buttons, and the grid gets all
        // remaining height.
        raiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 200f));

        _lblAlcance = new Label
        {
            ForeColor = Estilos.Tenue, Font = Estilos.Negrita(), AutoSize = true,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 16, 8),
        };
        var lblFiltro = new Label
        {
            Text = "Filtrar por clasificación:", ForeColor = Estilos.TextoFuerte, AutoSize = true,
            Anchor = AnchorStyles.Left, Margin = new Padding(16, 8, 8, 8),
        };
        _filtro = new TextBox { Width = 320, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 8) };
        Estilos.Campo(_filtro);
        // Every keystroke re-runs the filter synchronously over the full loaded list; no service
        // call is made.
        _filtro.TextChanged += (_, _) => AplicarFiltro(_filtro.Text);

        var barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            BackColor = Estilos.Fondo, Margin = new Padding(0, 0, 0, 12),
        };
        barra.Controls.Add(_lblAlcance);
        barra.Controls.Add(lblFiltro);
        barra.Controls.Add(_filtro);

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
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fecha", FillWeight = 90f });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nombre Comercial", FillWeight = 140f });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo", FillWeight = 110f });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Folio", FillWeight = 70f,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Clasificación", FillWeight = 130f });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Mensaje", FillWeight = 260f });
        // This keeps the detail box and the retry button in step with whichever row is selected.
        _grid.SelectionChanged += (_, _) => ActualizarSeleccion();

        _detalle = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Font = Estilos.Base(),
            BackColor = Estilos.Superficie,
            Margin = new Padding(0, 12, 12, 0),
        };

        // The button starts disabled and is enabled only by ActualizarSeleccion when the selected
        // row passes EsReintentable.
        BtnReintentar = new Button
        {
            Text = "Reintentar timbrado", Width = 190, Height = 34,
            Enabled = false,
            Margin = new Padding(0, 12, 0, 8),
        };
        Estilos.Primaria(BtnReintentar);
        BtnReintentar.Click += (_, _) => Reintentar();

        // Its DialogResult of Cancel closes the dialog without touching ReintentarObjetivo. It is
        // also the form's CancelButton, so Escape does the same.
        var btnCerrar = new Button
        {
            Text = "Cerrar", Width = 110, Height = 34,
            DialogResult = DialogResult.Cancel,
            Margin = new Padding(0, 0, 0, 0),
        };
        Estilos.Secundaria(btnCerrar);

        var wrapBotones = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            BackColor = Estilos.Fondo,
        };
        wrapBotones.Controls.Add(BtnReintentar);
        wrapBotones.Controls.Add(btnCerrar);

        var pie = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Estilos.Fondo,
        };
        pie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pie.Controls.Add(_detalle, 0, 0);
        pie.Controls.Add(wrapBotones, 1, 0);

        raiz.Controls.Add(barra, 0, 0);
        raiz.Controls.Add(_grid, 0, 1);
        raiz.Controls.Add(pie, 0, 2);
        Controls.Add(raiz);
        CancelButton = btnCerrar;

        // The first fill uses an empty filter so every error is shown. It must come after all
        // fields are assigned, because AplicarFiltro writes to the grid, the label, the detail box
        // and the button.
        AplicarFiltro(string.Empty);
    }

    /// <summary>Objetivo elegido para reintentar el timbrado; null si no se eligió ninguno.</summary>
    public ObjetivoTimbrado? ReintentarObjetivo { get; private set; }

    internal DataGridView Grid => _grid;
    internal Button BtnReintentar { get; }
    internal TextBox CajaDetalle => _detalle;

    /// <summary>Error del renglón seleccionado, o null si no hay ninguno.</summary>
    internal ErrorTimbradoResumenDto? FilaSeleccionada =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as ErrorTimbradoResumenDto : null;

    /// <summary>Uno por cada renglón que realmente se está pintando — tras el filtro, en el mismo orden.</summary>
    internal IReadOnlyList<ErrorTimbradoResumenDto> FilasVisibles =>
        _grid.Rows.Cast<DataGridViewRow>()
            .Select(r => r.Tag as ErrorTimbradoResumenDto)
            .OfType<ErrorTimbradoResumenDto>()
            .ToList();

    /// <summary>
    /// Filtra por <see cref="ErrorTimbradoResumenDto.Clasificacion"/> o <see cref="ErrorTimbradoResumenDto.Mensaje"/>
    /// y repinta el grid desde lo ya cargado, sin volver a consultar al servicio.
    /// </summary>
    internal void AplicarFiltro(string texto)
    {
        // Trimming means a whitespace-only filter shows everything, and " 301 " matches the same
        // rows as "301".
        var t = (texto ?? string.Empty).Trim();
        var filtrados = string.IsNullOrEmpty(t)
            ? _todos
            : _todos.Where(e => Contiene(e.Clasificacion, t) || Contiene(e.Mensaje, t)).ToList();

        // Rows are rebuilt from scratch on each call, so the grid order always follows the order
        // of the loaded list.
        _grid.Rows.Clear();
        foreach (var e in filtrados)
        {
            var i = _grid.Rows.Add(
                CambiarFechaDialog.FormatearConHora(e.FechaRegistro),
                e.NombreComercial ?? "—",
                TextoTipo(e),
                e.Folio.ToString("N0", CulturaMx),
                e.Clasificacion,
                PrimeraLinea(e.Mensaje));
            // The grid cells hold only formatted text. The DTO in Tag is what selection,
            // FilasVisibles and Reintentar rely on, so a row without a Tag would be invisible to
            // them.
            _grid.Rows[i].Tag = e;
        }

        // This clears any selection the grid applied while rows were added, so after each repaint
        // nothing is selected, the detail box is empty and retry is disabled.
        _grid.ClearSelection();
        // The label counts the filtered rows, not the total loaded. The N0 here uses the current
        // culture, not CulturaMx.
        _lblAlcance.Text = $"{filtrados.Count:N0} error(es)";
        ActualizarSeleccion();
    }

    internal static string TextoTipo(ErrorTimbradoResumenDto e)
    {
        // When Tipo is null, the raw process text is shown instead of the grid label. A
        // cancellation gets a suffix, e.g. "Factura (Cancelación)".
        var comp = e.Tipo is null ? e.TipoProcesoTexto : GridCfdis.EtiquetaTipo(e.Tipo.Value);
        return e.EsCancelacion ? $"{comp} (Cancelación)" : comp;
    }

    internal static string PrimeraLinea(string mensaje)
    {
        if (string.IsNullOrEmpty(mensaje)) return string.Empty;
        // The text is cut at the first CR or LF, so "Error 301\r\nDetalle" becomes "Error 301".
        // The full message is still shown in the detail box.
        var corte = mensaje.IndexOfAny(['\r', '\n']);
        return (corte >= 0 ? mensaje[..corte] : mensaje).Trim();
    }

    /// <summary>
    /// Null fields are treated as empty, so they never match. An empty search never reaches this
    /// point, because AplicarFiltro handles it first.
    /// </summary>
    private static bool Contiene(string? origen, string busca) =>
        (origen ?? string.Empty).Contains(busca, StringComparison.OrdinalIgnoreCase);

    private void ActualizarSeleccion()
    {
        var fila = FilaSeleccionada;
        _detalle.Text = fila?.Mensaje ?? string.Empty;
        BtnReintentar.Enabled = EsReintentable(fila);
    }

    /// <summary>
    /// Only rows with a known document Tipo that are not cancellations can be retried. Rows that
    /// only have process text cannot build an ObjetivoTimbrado.
    /// </summary>
    private static bool EsReintentable(ErrorTimbradoResumenDto? dto) => dto is not null && dto.Tipo is not null && !dto.EsCancelacion;

    internal void Reintentar()
    {
        var fila = FilaSeleccionada;
        // This re-checks the rule because Reintentar is internal and may be called even while the
        // button is disabled. The property pattern also extracts a non-null tipo.
        if (!EsReintentable(fila) || fila!.Tipo is not { } tipo) return;
        // A null Receptor is passed on as an empty string. The other fields are copied from the
        // selected error as they are.
        ReintentarObjetivo = new ObjetivoTimbrado(tipo, fila.Folio, fila.Serie, fila.Receptor ?? string.Empty, fila.Total, fila.Moneda);
        // Setting DialogResult closes the modal dialog with OK, which tells the caller to read
        // ReintentarObjetivo.
        DialogResult = DialogResult.OK;
    }
}
