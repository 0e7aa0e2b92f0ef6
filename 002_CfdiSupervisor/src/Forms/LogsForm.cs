/*
 * Shows two log views in a dialog, one fed by a local reader and one by a remote reader, each with
 * a level box and a search box that narrow the displayed lines. Each refresh stores up to
 * MaxLineas raw lines in a field, and each display update re-filters that stored list, so typing
 * in a filter never reads the source again. The constructor starts a 5-second timer and an initial
 * load. The timer refreshes only the selected tab, and it refreshes the remote tab only if the
 * initial load found the service active. A read that returns an error replaces the stored lines
 * with one line holding the error text.
 */
using System.ComponentModel;
using Cfdi.Admin.Forms;
using Cfdi.Supervisor.Modelo;
using Cfdi.Supervisor.Servicios;

namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Ventana de logs del supervisor: Local (cfdi.log de Cfdi.Exe) y Servicio HTTP (cfdi.log
/// de Cfdi.Service obtenido vía <c>GET /logs</c>). Refresco manual (botón) y automático cada
/// 5 segundos sobre el tab visible; búsqueda en vivo como resalte simple (filtro de líneas).
/// Los controles se exponen como propiedades internal para los tests.
/// </summary>
internal sealed class LogsForm : Form
{
    /// <summary>
    /// Sent to both readers as the number of lines to request, on the initial load, on timer ticks
    /// and on button clicks.
    /// </summary>
    private const int MaxLineas = 200;
    private const int IntervaloRefrescoMs = 5000;

    /// <summary>
    /// Becomes the only remote line when the detector reports the service inactive at load. It
    /// passes through the same filters, so a level or search text that does not match it leaves the
    /// remote box empty.
    /// </summary>
    private const string MensajePlaceholderRemoto =
        "Cfdi.Service no está activo en este equipo (CFDI_SERVICE_URL).";

    private readonly ILectorLogsLocal _lectorLocal;
    private readonly ILectorLogsRemoto _lectorRemoto;
    private readonly IDetectorServicioLocal _detector;

    private readonly TabControl _tabs;
    private readonly TabPage _tabLocal;
    private readonly TabPage _tabRemoto;
    private readonly TextBox _txtLocal;
    private readonly TextBox _filtroNivelLocal;
    private readonly TextBox _busquedaLocal;
    private readonly Button _btnRefrescarLocal;
    private readonly TextBox _txtRemoto;
    private readonly TextBox _filtroNivelRemoto;
    private readonly TextBox _busquedaRemoto;
    private readonly Button _btnRefrescarRemoto;
    private readonly Button _btnCerrar;
    private readonly System.Windows.Forms.Timer _timer;

    /// <summary>
    /// Written only in CargarInicialAsync and never reset. Until detection finishes it is false, so
    /// timer ticks on the remote tab do nothing. If the service was inactive at load, automatic
    /// remote refresh stays off for the form's lifetime, but the remote Refrescar button still
    /// calls the reader.
    /// </summary>
    private bool _remotoActivo;
    /// <summary>
    /// Unfiltered result of the last read, kept so a filter change can redisplay without reading
    /// again. It starts empty, so filtering before the first read shows an empty box.
    /// </summary>
    private IReadOnlyList<string> _lineasLocalCrudo = Array.Empty<string>();
    private IReadOnlyList<string> _lineasRemotoCrudo = Array.Empty<string>();

    public LogsForm(ILectorLogsLocal lectorLocal, ILectorLogsRemoto lectorRemoto, IDetectorServicioLocal detector)
    {
        _lectorLocal = lectorLocal ?? throw new ArgumentNullException(nameof(lectorLocal));
        _lectorRemoto = lectorRemoto ?? throw new ArgumentNullException(nameof(lectorRemoto));
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));

        Text = $"Logs — exe {InfoBuild.Sello()}";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Estilos.Fondo;
        Font = Estilos.Base();
        ClientSize = new Size(940, 640);
        MinimumSize = new Size(700, 460);

        _txtLocal = NuevoTextoLog();
        _filtroNivelLocal = NuevoFiltro();
        _busquedaLocal = NuevoFiltro();
        _btnRefrescarLocal = NuevoBotonRefrescar();
        // Filter edits only re-filter the stored lines and never trigger a read.
        _filtroNivelLocal.TextChanged += (_, _) => ActualizarTextoLocal();
        _busquedaLocal.TextChanged += (_, _) => ActualizarTextoLocal();
        // No cancellation token is passed, so a read started here runs to completion even if the
        // form closes. ConfigureAwait(true) resumes on the UI thread, where setting the text box
        // is allowed.
        _btnRefrescarLocal.Click += async (_, _) =>
            await RefrescarLocalAsync(CancellationToken.None).ConfigureAwait(true);

        _tabLocal = new TabPage("Local") { BackColor = Estilos.Fondo, Padding = new Padding(12) };
        _tabLocal.Controls.Add(ArmarTab(_txtLocal, _filtroNivelLocal, _busquedaLocal, _btnRefrescarLocal));

        _txtRemoto = NuevoTextoLog();
        _filtroNivelRemoto = NuevoFiltro();
        _busquedaRemoto = NuevoFiltro();
        _btnRefrescarRemoto = NuevoBotonRefrescar();
        _filtroNivelRemoto.TextChanged += (_, _) => ActualizarTextoRemoto();
        _busquedaRemoto.TextChanged += (_, _) => ActualizarTextoRemoto();
        _btnRefrescarRemoto.Click += async (_, _) =>
            await RefrescarRemotoAsync(CancellationToken.None).ConfigureAwait(true);

        _tabRemoto = new TabPage("Servicio HTTP") { BackColor = Estilos.Fondo, Padding = new Padding(12) };
        _tabRemoto.Controls.Add(ArmarTab(_txtRemoto, _filtroNivelRemoto, _busquedaRemoto, _btnRefrescarRemoto));

        _tabs = new TabControl { Dock = DockStyle.Fill, Font = Estilos.Base() };
        _tabs.TabPages.Add(_tabLocal);
        _tabs.TabPages.Add(_tabRemoto);

        // Clicking a button whose DialogResult is set closes a modal form. Assigning CancelButton
        // below also maps Escape to this button.
        _btnCerrar = new Button { Text = "Cerrar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        Estilos.Secundaria(_btnCerrar);

        var pie = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
            BackColor = Estilos.Fondo,
            Margin = new Padding(0, 12, 0, 0),
        };
        pie.Controls.Add(_btnCerrar);

        var raiz = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        // The tabs row takes all remaining height, and the footer row sizes itself to the close
        // button.
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.Controls.Add(_tabs, 0, 0);
        raiz.Controls.Add(pie, 0, 1);
        Controls.Add(raiz);

        CancelButton = _btnCerrar;

        // A WinForms timer raises Tick on the UI thread, so the refresh handlers can write to the
        // controls directly.
        _timer = new System.Windows.Forms.Timer { Interval = IntervaloRefrescoMs };
        _timer.Tick += async (_, _) => await RefrescoAutomaticoAsync().ConfigureAwait(true);
        _timer.Start();

        // Runs until its first await inside the constructor, starting with the local read. The
        // task is stored so that callers can await completion and observe any exception from it.
        CargaInicialTask = CargarInicialAsync();
    }

    internal Task CargaInicialTask { get; }

    internal TabControl Tabs => _tabs;

    internal TextBox TextoLocal => _txtLocal;

    internal TextBox TextoRemoto => _txtRemoto;

    internal TextBox FiltroNivelLocal => _filtroNivelLocal;

    internal TextBox BusquedaLocal => _busquedaLocal;

    internal TextBox FiltroNivelRemoto => _filtroNivelRemoto;

    internal TextBox BusquedaRemoto => _busquedaRemoto;

    internal Button BtnRefrescarLocal => _btnRefrescarLocal;

    internal Button BtnRefrescarRemoto => _btnRefrescarRemoto;

    internal Button BtnCerrar => _btnCerrar;

    /// <summary>
    /// Read-only, multiline, word-wrapped box in a monospace font with a vertical scrollbar. It
    /// fills the second row of the tab layout.
    /// </summary>
    private static TextBox NuevoTextoLog()
    {
        var txt = new TextBox { Dock = DockStyle.Fill };
        txt.Multiline = true;
        txt.ReadOnly = true;
        txt.ScrollBars = ScrollBars.Vertical;
        txt.WordWrap = true;
        txt.Font = Estilos.Mono();
        txt.BackColor = Estilos.Superficie;
        txt.Margin = new Padding(0, 8, 0, 0);
        return txt;
    }

    private static TextBox NuevoFiltro()
    {
        var txt = new TextBox { Width = 200, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 12, 8) };
        Estilos.Campo(txt);
        return txt;
    }

    private static Button NuevoBotonRefrescar()
    {
        var btn = new Button { Text = "Refrescar", Width = 110, Height = 30, Margin = new Padding(0, 4, 0, 8) };
        Estilos.Secundaria(btn);
        return btn;
    }

    /// <summary>
    /// Builds a two-row layout. The top row holds the labels, filters and button and sizes to them;
    /// the log box fills the rest.
    /// </summary>
    private static Control ArmarTab(TextBox texto, TextBox filtroNivel, TextBox busqueda, Button btnRefrescar)
    {
        var lblNivel = new Label
        {
            Text = "Nivel:",
            ForeColor = Estilos.TextoFuerte,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 8, 8),
        };
        var lblBuscar = new Label
        {
            Text = "Buscar:",
            ForeColor = Estilos.TextoFuerte,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(12, 8, 8, 8),
        };

        var filtros = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Estilos.Fondo,
        };
        filtros.Controls.Add(lblNivel);
        filtros.Controls.Add(filtroNivel);
        filtros.Controls.Add(lblBuscar);
        filtros.Controls.Add(busqueda);
        filtros.Controls.Add(btnRefrescar);

        var raiz = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Estilos.Fondo,
        };
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        raiz.Controls.Add(filtros, 0, 0);
        raiz.Controls.Add(texto, 0, 1);
        return raiz;
    }

    /// <summary>
    /// The order is local read, then one detection call, then either a remote read or the
    /// placeholder. Detection happens only here, so later changes in the service's state are not
    /// picked up automatically.
    /// </summary>
    private async Task CargarInicialAsync()
    {
        await RefrescarLocalAsync(CancellationToken.None).ConfigureAwait(true);

        _remotoActivo = await _detector.EstaActivoAsync(CancellationToken.None).ConfigureAwait(true);
        if (_remotoActivo)
        {
            await RefrescarRemotoAsync(CancellationToken.None).ConfigureAwait(true);
        }
        else
        {
            _lineasRemotoCrudo = new[] { MensajePlaceholderRemoto };
            ActualizarTextoRemoto();
        }
    }

    /// <summary>
    /// Compares the selected tab by reference. A tab that is not visible is not refreshed, so
    /// switching to it shows its last data until the next tick.
    /// </summary>
    private async Task RefrescoAutomaticoAsync()
    {
        if (ReferenceEquals(_tabs.SelectedTab, _tabLocal))
        {
            await RefrescarLocalAsync(CancellationToken.None).ConfigureAwait(true);
        }
        else if (ReferenceEquals(_tabs.SelectedTab, _tabRemoto) && _remotoActivo)
        {
            await RefrescarRemotoAsync(CancellationToken.None).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Replaces the stored lines and then redisplays them through the current filters.
    /// RefrescarRemotoAsync follows the same two steps.
    /// </summary>
    private async Task RefrescarLocalAsync(CancellationToken ct)
    {
        var resultado = await _lectorLocal.LeerAsync(MaxLineas, ct).ConfigureAwait(true);
        _lineasLocalCrudo = LineasDe(resultado);
        ActualizarTextoLocal();
    }

    private async Task RefrescarRemotoAsync(CancellationToken ct)
    {
        var resultado = await _lectorRemoto.LeerAsync(MaxLineas, ct).ConfigureAwait(true);
        _lineasRemotoCrudo = LineasDe(resultado);
        ActualizarTextoRemoto();
    }

    /// <summary>
    /// An error takes precedence. When Error is non-null, Lineas is ignored and the box shows only
    /// the error text, which the filters can still hide.
    /// </summary>
    private static IReadOnlyList<string> LineasDe(ResultadoLogs resultado)
        => resultado.Error is null ? resultado.Lineas : new[] { resultado.Error };

    private void ActualizarTextoLocal()
    {
        _txtLocal.Text = string.Join(Environment.NewLine,
            Filtradas(_lineasLocalCrudo, _filtroNivelLocal.Text, _busquedaLocal.Text));
    }

    private void ActualizarTextoRemoto()
    {
        _txtRemoto.Text = string.Join(Environment.NewLine,
            Filtradas(_lineasRemotoCrudo, _filtroNivelRemoto.Text, _busquedaRemoto.Text));
    }

    /// <summary>
    /// Both filters are case-insensitive substring tests combined with AND, and a box that is empty
    /// after trimming imposes nothing. The level box is not parsed as a level. With level "error"
    /// and search "cfdi", the line "ERROR saving CFDI" is kept and "ERROR disk full" is dropped.
    /// When both boxes are empty, the original list is returned unchanged.
    /// </summary>
    private static IEnumerable<string> Filtradas(IReadOnlyList<string> lineas, string nivel, string busqueda)
    {
        var nivelT = (nivel ?? string.Empty).Trim();
        var busquedaT = (busqueda ?? string.Empty).Trim();
        if (nivelT.Length == 0 && busquedaT.Length == 0)
        {
            return lineas;
        }

        // The sequence is lazy and is enumerated once by string.Join in the caller.
        return lineas.Where(l =>
            (nivelT.Length == 0 || Contiene(l, nivelT)) &&
            (busquedaT.Length == 0 || Contiene(l, busquedaT)));
    }

    /// <summary>
    /// The ordinal comparison ignores culture, so matching depends only on character codes with
    /// case folded.
    /// </summary>
    private static bool Contiene(string origen, string busca)
        => origen.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Stopping here prevents new ticks once closing begins. A refresh that is already awaiting its
    /// reader still finishes and updates the text box.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _timer.Stop();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Stops and releases the timer, which also covers a form that is disposed without going
    /// through OnFormClosing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Stop();
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
