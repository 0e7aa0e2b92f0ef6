using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Barra superior del supervisor: el combo "Sucursal / RFC" (con el sentinela «★ Todos los emisores»), el rango de
/// fechas, las casillas de tipo, el interruptor de estado y el botón Aplicar, todo de una pasada.
/// </summary>
/// <remarks>
/// El combo muestra «Nombre — RFC»; si el RFC está vacío muestra sólo el nombre. Fechas, casillas y radios aplican
/// con un debounce de 500 ms; el combo avisa el cambio de sucursal enseguida.
/// </remarks>
internal sealed class PanelFiltros : UserControl
{
    // Texto visual: "★  Todos los emisores". Es una cadena, no una EmpresaSupervision — por eso EsTodos lo distingue
    // por su tipo, no por su contenido.
    private const string SentinelTodos = "★  Todos los emisores";

    /// <summary>
    /// The combo holds the sentinel string at index 0 followed by EmpresaSupervision items; the
    /// item type, not its text, tells them apart.
    /// </summary>
    private readonly ComboBox _combo;
    private readonly CheckBox _chkFactura;
    private readonly CheckBox _chkPago;
    private readonly CheckBox _chkTraslado;
    private readonly CheckBox _chkDocumento;
    private readonly DateTimePicker _desde;
    private readonly DateTimePicker _hasta;
    private readonly RadioButton _rbTodos;
    private readonly RadioButton _rbPendientes;
    private readonly CheckBox _chkCanceladas;
    private readonly Button _btnAplicar;
    /// <summary>
    /// One timer shared by the date pickers, the check boxes and the radios, so a burst of changes
    /// raises FiltrosAplicados only once, 500 ms after the last of them.
    /// </summary>
    private readonly System.Windows.Forms.Timer _debounce;

    // Lista vigente de CargarEmpresas, sin el sentinela.
    private IReadOnlyList<EmpresaSupervision> _empresas;

    /// <summary>
    /// Raised straight from SelectedIndexChanged, with no debounce, including when CargarEmpresas
    /// selects the sentinel.
    /// </summary>
    public event EventHandler? EmpresaCambiada;
    /// <summary>
    /// Raised by the debounce tick or by Aplicar; both stop the timer first, so a pending tick
    /// cannot fire a second time after a click.
    /// </summary>
    public event EventHandler? FiltrosAplicados;

    public PanelFiltros()
    {
        _combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Estilos.Base(), Width = 215, FlatStyle = FlatStyle.Flat };
        _combo.FormattingEnabled = true;

        _chkFactura = Casilla("Factura");
        _chkPago = Casilla("Pago");
        _chkTraslado = Casilla("Traslado");
        _chkDocumento = Casilla("Documento");

        _desde = NuevaFecha();
        _hasta = NuevaFecha();

        _rbTodos = new RadioButton { Text = "Todos", AutoSize = true, Font = Estilos.Base() };
        _rbPendientes = new RadioButton { Text = "Pendientes", Checked = true, AutoSize = true, Font = Estilos.Base() };
        _chkCanceladas = new CheckBox { Text = "Incluir canceladas", Checked = false, AutoSize = true, Font = Estilos.Base(), Margin = new Padding(0, 4, 0, 0) };

        _btnAplicar = new Button { Text = "Aplicar", Width = 110, Height = 30 };
        _debounce = new System.Windows.Forms.Timer { Interval = 500 };

        _empresas = Array.Empty<EmpresaSupervision>();

        Dock = DockStyle.Fill;
        BackColor = Estilos.Superficie;
        Padding = new Padding(12, 8, 12, 8);

        // Rango inicial: desde el día 1 del mes en curso hasta hoy.
        var hoy = DateTime.Today;
        // Setting Value here runs before ValueChanged is subscribed, so the starting range does
        // not start the debounce.
        _desde.Value = new DateTime(hoy.Year, hoy.Month, 1);
        _hasta.Value = hoy;

        Estilos.Primaria(_btnAplicar);

        var contenido = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Estilos.Superficie
        };
        contenido.AutoScroll = false;

        contenido.Controls.Add(Etiquetado("Sucursal / RFC", _combo));
        contenido.Controls.Add(GrupoTipos());
        contenido.Controls.Add(Etiquetado("Desde", _desde));
        contenido.Controls.Add(Etiquetado("Hasta", _hasta));
        contenido.Controls.Add(GrupoEstado());

        // El botón Aplicar queda anclado a la derecha; contenido se reparte a lo ancho para no desbordarlo.
        var raiz = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Estilos.Superficie
        };
        // The first column takes all spare width and the second sizes to the button, which keeps
        // Aplicar at the right edge.
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        raiz.ColumnStyles.Add(new ColumnStyle());

        raiz.Controls.Add(contenido, 0, 0);
        raiz.Controls.Add(Etiquetado(" ", _btnAplicar), 1, 0);
        Controls.Add(raiz);

        // Mostrar «Nombre — RFC» y sólo el nombre cuando el RFC falta.
        _combo.Format += (_, e) =>
        {
            if (e.ListItem is EmpresaSupervision em)
                e.Value = string.IsNullOrWhiteSpace(em.Rfc) ? em.Nombre : $"{em.Nombre} — {em.Rfc}";
        };

        // Subscribed after construction, so only CargarEmpresas or the user can fire it.
        _combo.SelectedIndexChanged += (_, _) => EmpresaCambiada?.Invoke(this, EventArgs.Empty);

        // Both radios are subscribed, so switching between them raises CheckedChanged twice; the
        // restart merges the two into one apply.
        foreach (var control in new Control[] { _chkFactura, _chkPago, _chkTraslado, _chkDocumento, _chkCanceladas, _rbTodos, _rbPendientes })
            SuscribirCambio(control);

        // Las fechas disparan el debounce, igual que las casillas y los radios.
        _desde.ValueChanged += (_, _) => ReiniciarDebounce();
        _hasta.ValueChanged += (_, _) => ReiniciarDebounce();

        // Stopping first makes the timer one-shot; otherwise it would keep raising
        // FiltrosAplicados every 500 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); FiltrosAplicados?.Invoke(this, EventArgs.Empty); };

        _btnAplicar.Click += (_, _) => { _debounce.Stop(); FiltrosAplicados?.Invoke(this, EventArgs.Empty); };

        var tip = new ToolTip();
        tip.SetToolTip(_chkCanceladas, "Por omisión no se muestran los comprobantes cancelados." + Environment.NewLine +
            "Márquela para trabajar una cancelación (timbrarla o re-timbrar su sustituto).");
    }

    /// <summary>Fija la lista de sucursales; si trae alguna, antepone el sentinela y lo selecciona.</summary>
    public void CargarEmpresas(IReadOnlyList<EmpresaSupervision> empresas)
    {
        // Clearing the items changes the selection, which can raise EmpresaCambiada before the new
        // list is loaded.
        _combo.Items.Clear();
        // A null list is treated as empty, so Empresas never returns null.
        _empresas = empresas ?? Array.Empty<EmpresaSupervision>();

        // With no companies the combo stays empty and unselected: EmpresaSeleccionada is null and
        // EsTodos is false.
        if (_empresas.Count > 0)
        {
            _combo.Items.Add(SentinelTodos);
            foreach (var em in _empresas)
                _combo.Items.Add(em);
            // Selecting index 0 picks the sentinel, so loading a list always raises
            // EmpresaCambiada with "all issuers" selected.
            _combo.SelectedIndex = 0;
        }
    }

    /// <summary>La sucursal seleccionada, o null si está el sentinela o no hay ninguna todavía.</summary>
    public EmpresaSupervision? EmpresaSeleccionada => _combo.SelectedItem as EmpresaSupervision;

    /// <summary>¿Está seleccionado el sentinela «★  Todos los emisores» (en vez de una sucursal concreta)?</summary>
    public bool EsTodos => _combo.SelectedItem is string;

    /// <summary>Lista de sucursales cargada en la última <see cref="CargarEmpresas"/>, sin el sentinela.</summary>
    public IReadOnlyList<EmpresaSupervision> Empresas => _empresas;

    /// <summary>
    /// Arma el filtro con los controles vigentes para el RFC indicado, sin importar la selección del combo.
    /// </summary>
    public FiltrosSupervision ConstruirFiltrosPara(string rfc)
    {
        var tipos = TiposSeleccionados();
        // Only the date part is kept; the range is inclusive days and is not checked for desde
        // after hasta.
        return EnsamblarFiltros(rfc, tipos, DateOnly.FromDateTime(_desde.Value.Date), DateOnly.FromDateTime(_hasta.Value.Date), _rbPendientes.Checked, _chkCanceladas.Checked);
    }

    /// <summary>Construye el filtro a partir de los controles; null si no hay sucursal seleccionada todavía.</summary>
    public FiltrosSupervision? ConstruirFiltros()
    {
        var empresa = EmpresaSeleccionada;
        // This also returns null while the sentinel is selected; callers use ConstruirFiltrosPara
        // for the "all issuers" case.
        if (empresa is null)
            return null;

        return EnsamblarFiltros(
            empresa.Rfc,
            TiposSeleccionados(),
            DateOnly.FromDateTime(_desde.Value.Date),
            DateOnly.FromDateTime(_hasta.Value.Date),
            _rbPendientes.Checked,
            _chkCanceladas.Checked);
    }

    private IReadOnlyList<TipoComprobante> TiposSeleccionados()
    {
        // The order follows the check boxes; an empty list is returned when none is ticked.
        var tipos = new List<TipoComprobante>(capacity: 4);
        if (_chkFactura.Checked) tipos.Add(TipoComprobante.Factura);
        if (_chkPago.Checked) tipos.Add(TipoComprobante.Pago);
        if (_chkTraslado.Checked) tipos.Add(TipoComprobante.Traslado);
        if (_chkDocumento.Checked) tipos.Add(TipoComprobante.Documento);
        return tipos;
    }

    /// <summary>
    /// Arma el <see cref="FiltrosSupervision"/>: Pendientes o Todos según el radio, más el conmutador de canceladas.
    /// </summary>
    internal static FiltrosSupervision EnsamblarFiltros(string rfc, IReadOnlyList<TipoComprobante> tipos, DateOnly desde, DateOnly hasta, bool soloPendientes, bool mostrarCanceladas = false)
    {
        var estado = soloPendientes ? EstadoFiltro.Pendientes : EstadoFiltro.Todos;
        return new FiltrosSupervision(rfc, tipos, desde, hasta, estado, mostrarCanceladas);
    }

    /// <summary>
    /// Only CheckBox and RadioButton get a handler; any other control passed here is ignored.
    /// </summary>
    private void SuscribirCambio(Control c)
    {
        switch (c)
        {
            case CheckBox cb:
                cb.CheckedChanged += (_, _) => ReiniciarDebounce();
                break;
            case RadioButton rb:
                rb.CheckedChanged += (_, _) => ReiniciarDebounce();
                break;
        }
    }

    /// <summary>
    /// Stop then Start restarts the 500 ms count, so every change pushes the apply further back.
    /// </summary>
    private void ReiniciarDebounce()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private static CheckBox Casilla(string texto) => new()
    {
        Text = texto,
        Checked = true,
        AutoSize = true,
        Font = Estilos.Base(),
        Margin = new Padding(8, 4, 0, 0)
    };

    private static DateTimePicker NuevaFecha() => new()
    {
        Format = DateTimePickerFormat.Short,
        Width = 95,
        Font = Estilos.Base()
    };

    /// <summary>Etiqueta arriba del control, alineada a la izquierda, dentro de una celda del flujo del panel.</summary>
    private static Control Etiquetado(string etiqueta, Control control)
    {
        // A flow, not a one-column table: Mono's table answers the whole row's width as its
        // preferred size, so the first cell filled the filter row and hid the rest.
        var celda = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 0, 12, 0),
            BackColor = Estilos.Superficie
        };

        celda.Controls.Add(new Label
        {
            Text = etiqueta,
            ForeColor = Estilos.Tenue,
            Font = Estilos.Base(),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });

        celda.Controls.Add(control);
        return celda;
    }

    /// <summary>Etiqueta «Tipo» + las cuatro casillas (Factura, Pago, Traslado, Documento).</summary>
    private Control GrupoTipos()
    {
        var fila = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Estilos.Superficie
        };
        fila.Controls.Add(_chkFactura);
        fila.Controls.Add(_chkPago);
        fila.Controls.Add(_chkTraslado);
        fila.Controls.Add(_chkDocumento);

        return Etiquetado("Tipo", fila);
    }

    /// <summary>Etiqueta «Estado» + los dos radios (Todos / Pendientes) y, bajo ellos, el conmutador de canceladas.</summary>
    private Control GrupoEstado()
    {
        var radios = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Estilos.Superficie,
            Margin = new Padding(0)
        };
        radios.Controls.Add(_rbTodos);
        radios.Controls.Add(_rbPendientes);

        // Va en la misma celda que Estado, apilado bajo los radios.
        var grupo = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Estilos.Superficie,
            Margin = new Padding(0)
        };
        grupo.Controls.Add(radios);
        grupo.Controls.Add(_chkCanceladas);

        return Etiquetado("Estado", grupo);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a component not added to Controls, so base.Dispose would not release it.
        if (disposing)
            _debounce.Dispose();

        base.Dispose(disposing);
    }
}
