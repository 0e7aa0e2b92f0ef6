using System.Drawing;
using System.Windows.Forms;
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sat;

using Cfdi.Core.Servicios;
using Cfdi.Supervisor.Servicios;
using Microsoft.Extensions.DependencyInjection;
using static Cfdi.Admin.Forms.Estilos;

namespace Cfdi.Supervisor.Forms;

/// <summary>Ventana principal: banner, tarjetas de resumen, filtros, grid y barra de botones.</summary>
public sealed partial class MainForm : Form
{
    private readonly IServiceProvider _sp;
    private readonly IMonitorCancelacionesEnProceso _monitor;

    private readonly Label _pillAmbiente;
    private readonly PanelFiltros _filtros;
    private readonly GridCfdis _grid;
    private readonly Label _lblEstado;
    private readonly Label _lblMonitor;

    private readonly TarjetaResumen _cardPendientes;
    private readonly TarjetaResumen _cardVigentes;
    private readonly TarjetaResumen _cardCancelados;
    private readonly TarjetaResumen _cardEnProceso;

    private readonly Button _btnTimbrar;
    private readonly Button _btnVerificarSat;
    private readonly Button _btnConsultarSat;
    private readonly Button _btnCambiarFecha;
    private readonly Button _btnErrores;
    private readonly Button _btnLogs;
    private readonly Button _btnCancelaciones;
    private readonly Button _btnMuestraFactura;
    private readonly Button _btnVerXml;
    private readonly CheckBox _chkForzarSandbox;
    private readonly Button _btnActualizar;
    private readonly ContextMenuStrip _menuRemedios;
    private readonly ToolStripMenuItem _menuBackfill;
    private readonly ToolStripMenuItem _menuCancelarSat;

    private bool _servicioLocalActivo;
    private bool _primerCicloMonitorDisparado;

    private CancellationTokenSource? _ctsRecarga;
    private readonly GuardiaSecuencia _guardiaRecarga = new();

    // Espaciado entre operaciones de remedio consecutivas (500 ms).
    private static readonly TimeSpan EspaciadoRemedios = TimeSpan.FromMilliseconds(500);

    // Espaciado entre consultas consecutivas al SAT.
    private static readonly TimeSpan EspaciadoConsultaSat = TimeSpan.FromMilliseconds(300);

    // Cancelaciones cuyo plazo vence dentro de las próximas 24 h cuentan como «por vencer».
    internal static readonly TimeSpan UmbralPorVencerAviso = TimeSpan.FromHours(24);

    private readonly System.Windows.Forms.Timer _timerRefrescoGrid;
    private const int IntervaloRefrescoGridMs = 30_000;

    public MainForm(IServiceProvider sp)
    {
        _btnActualizar = new Button
        {
            Visible = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Estilos.Primario,
            Font = Estilos.Negrita(),
            Cursor = Cursors.Hand,
            Padding = new Padding(8, 0, 8, 0),
        };

        _sp = sp;
        _monitor = sp.GetRequiredService<IMonitorCancelacionesEnProceso>();
        _monitor.CicloCompletado += OnCicloMonitorCompletado;

        Text = $"Cfdi.Supervisor — Supervisión CFDI 4.0 · exe {InfoBuild.Sello()}";
        Width = 1280;
        Height = 800;
        MinimumSize = new Size(1040, 660);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Estilos.Fondo;
        Font = Estilos.Base();
        ForeColor = Estilos.TextoFuerte;

        _pillAmbiente = Estilos.Pill("AMBIENTE —", TipoPill.Neutro);

        _cardPendientes = new TarjetaResumen("Pendientes", Estilos.Aviso);
        _cardVigentes = new TarjetaResumen("Vigentes", Estilos.Exito);
        _cardCancelados = new TarjetaResumen("Cancelados", Estilos.Tenue);
        _cardEnProceso = new TarjetaResumen("En proceso SAT", Estilos.Primario);

        _filtros = new PanelFiltros { Dock = DockStyle.Top };
        _filtros.EmpresaCambiada += OnEmpresaCambiada;
        // Fire-and-forget: RecargarAsync captura sus propias excepciones.
        _filtros.FiltrosAplicados += (_, _) => _ = RecargarAsync();

        _grid = new GridCfdis { Dock = DockStyle.Fill };
        _grid.SeleccionCambiada += (_, _) =>
        {
            ActualizarEstadoBotonTimbrar();
            ActualizarEstadoBotonCambiarFecha();
            ActualizarEstadoAccionesDeFila();
        };
        _grid.FilaActivada += (_, _) => AbrirVisor();

        _lblEstado = new Label
        {
            Text = "Elija una sucursal para comenzar.",
            ForeColor = Estilos.Tenue,
            Font = Estilos.Base(),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _btnTimbrar = NuevaAccion("Timbrar", 170);
        _btnVerificarSat = NuevaAccion("Verificar cancelaciones", 195);
        _btnConsultarSat = NuevaAccion("Consultar SAT", 150);
        _btnCambiarFecha = NuevaAccion("Cambiar fecha CFDI", 170);
        _btnErrores = NuevaAccion("Errores de timbrado", 170);
        _btnLogs = NuevaAccion("Logs", 170);
        _btnCancelaciones = NuevaAccion("Cancelaciones", 150);
        _btnMuestraFactura = NuevaAccion("Muestra Factura", 185);
        _btnVerXml = NuevaAccion("Ver XML", 120);
        Estilos.Primaria(_btnTimbrar);
        Estilos.Secundaria(_btnVerificarSat);
        Estilos.Secundaria(_btnConsultarSat);
        Estilos.Secundaria(_btnCambiarFecha);
        Estilos.Secundaria(_btnErrores);
        Estilos.Secundaria(_btnLogs);
        Estilos.Secundaria(_btnCancelaciones);
        Estilos.Primaria(_btnMuestraFactura);
        Estilos.Secundaria(_btnVerXml);
        _btnVerificarSat.Enabled = false;
        _btnErrores.Enabled = false;
        _btnCancelaciones.Enabled = false;

        _lblMonitor = new Label
        {
            Text = string.Empty,
            ForeColor = Estilos.Tenue,
            Font = Estilos.Base(),
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleRight,
            Margin = new Padding(0, 8, 12, 0),
        };

        _menuBackfill = new ToolStripMenuItem("Backfill acuse") { Enabled = false };
        _menuCancelarSat = new ToolStripMenuItem("Cancelar en SAT") { Enabled = false };
        _menuRemedios = new ContextMenuStrip();
        _menuRemedios.Items.Add(_menuBackfill);
        _menuRemedios.Items.Add(_menuCancelarSat);
        _menuRemedios.Opening += (_, _) => ActualizarMenuRemedios();
        _grid.Grid.ContextMenuStrip = _menuRemedios;
        _grid.Grid.CellMouseDown += SeleccionarFilaConClickDerecho;

        _chkForzarSandbox = new CheckBox
        {
            Text = "Forzar sandbox",
            AutoSize = true,
            Font = Estilos.Base(),
            ForeColor = Estilos.TextoFuerte,
            Margin = new Padding(12, 8, 0, 0),
        };

        // The row-dependent buttons start disabled. The grid's selection event enables them once
        // there is a row to act on.
        foreach (var b in new[] { _btnTimbrar, _btnCambiarFecha, _btnMuestraFactura, _btnVerXml })
        {
            b.Enabled = false;
        }

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(0),
            BackColor = Estilos.Fondo,
        };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));   // header
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));   // tarjetas
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));  // filtros
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // grid
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));   // acciones
        body.Controls.Add(ConstruirHeader(), 0, 0);
        body.Controls.Add(ConstruirTarjetas(), 0, 1);
        body.Controls.Add(EnvolverFiltros(), 0, 2);
        body.Controls.Add(EnvolverGrid(), 0, 3);
        body.Controls.Add(ConstruirBarraAcciones(), 0, 4);
        Controls.Add(body);

        _btnTimbrar.Click += async (_, _) => await OnTimbrarClickAsync().ConfigureAwait(true);
        _btnCambiarFecha.Click += async (_, _) => await OnCambiarFechaClickAsync().ConfigureAwait(true);
        _btnVerificarSat.Click += async (_, _) => await OnVerificarClickAsync().ConfigureAwait(true);
        _btnErrores.Click += async (_, _) => await OnErroresClickAsync().ConfigureAwait(true);
        _btnLogs.Click += async (_, _) => await OnLogsClickAsync().ConfigureAwait(true);
        _btnMuestraFactura.Click += (_, _) => AbrirVisor();
        _btnVerXml.Click += (_, _) => AbrirVerXml();
        _btnConsultarSat.Click += async (_, _) => await OnConsultarSatClickAsync().ConfigureAwait(true);
        _btnCancelaciones.Click += async (_, _) => await OnCancelacionesClickAsync().ConfigureAwait(true);
        _btnActualizar.Click += async (_, _) => await AplicarActualizacionAsync().ConfigureAwait(true);

        _menuBackfill.Click += async (_, _) => await OnRemedioClickAsync(ClasificacionCancelacion.AcuseFaltante).ConfigureAwait(true);
        _menuCancelarSat.Click += async (_, _) => await OnRemedioClickAsync(ClasificacionCancelacion.ExposicionLegal).ConfigureAwait(true);

        _timerRefrescoGrid = new System.Windows.Forms.Timer { Interval = IntervaloRefrescoGridMs };
        // Ticks are fire-and-forget. RefrescoAutomaticoGrid returns at once when nothing should
        // reload.
        _timerRefrescoGrid.Tick += (_, _) => { _ = RefrescoAutomaticoGrid(); };
        _timerRefrescoGrid.Start();
    }

    internal GridCfdis Grid => _grid;
    internal PanelFiltros Filtros => _filtros;
    internal Label LblEstado => _lblEstado;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Cada tarea captura sus propias excepciones.
        CargarEmpresasAsync();
        ActualizarDeteccionServicioLocalAsync();
        BuscarActualizacionAsync();
    }

    /// <summary>
    /// Arranque tolerante a fallo: consulta si hay una versión más nueva y, si la hay, muestra el
    /// botón con su número. Una excepción acá —por ejemplo sin internet— se traga a propósito: el
    /// Monitor abre igual y el botón queda oculto, sin diálogo ni mensaje.
    /// </summary>
    private async Task BuscarActualizacionAsync()
    {
        string? disponible;
        try
        {
            disponible = await _sp.GetRequiredService<IActualizadorSupervisor>()
                .BuscarActualizacionAsync()
                .ConfigureAwait(true);
        }
        catch
        {
            // Sin internet o sin versión publicada: se ignora de forma silenciosa y se abre el Monitor.
            return;
        }

        // The check may finish after the form has closed; touching the button then would act on a
        // disposed control.
        if (IsDisposed)
        {
            return;
        }

        MostrarAvisoActualizacion(disponible);
    }

    /// <summary>
    /// Muestra u oculta el botón de actualización según si hay una versión más nueva.
    /// </summary>
    internal void MostrarAvisoActualizacion(string? version)
    {
        // Blank or whitespace versions count as "no update". A real version is trimmed before it
        // is stored and shown on the button.
        VersionDisponible = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        if (VersionDisponible is null)
        {
            _btnActualizar.Visible = false;
            return;
        }

        _btnActualizar.Text = "Actualizar a " + VersionDisponible;
        _btnActualizar.Visible = true;
    }

    internal string? VersionDisponible { get; private set; }
    internal Button BtnActualizar => _btnActualizar;

    /// <summary>
    /// Pide confirmación y descarga la nueva versión, la instala y reinicia el Monitor. Si falla, el
    /// botón queda para reintentar y el Monitor sigue con la versión actual.
    /// </summary>
    private async Task AplicarActualizacionAsync()
    {
        var confirm = MessageBox.Show(
            this,
            "El Monitor se va a cerrar, actualizar y abrir de nuevo." + Environment.NewLine +
            "Cualquier consulta en pantalla se pierde (no hay nada que guardar)." + Environment.NewLine + Environment.NewLine +
            "¿Continuar?",
            "Actualizar el Monitor",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // The button is disabled during the update so a second click cannot start it twice. It is
        // only re-enabled on failure, for a retry.
        _btnActualizar.Enabled = false;
        _btnActualizar.Text = "Actualizando…";

        try
        {
            await _sp.GetRequiredService<IActualizadorSupervisor>()
                .AplicarYReiniciarAsync()
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _btnActualizar.Enabled = true;
            _btnActualizar.Text = "Reintentar actualización";
            MessageBox.Show(
                this,
                "No se pudo actualizar:" + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine +
                "El Monitor sigue funcionando con la versión actual.",
                "Actualizar el Monitor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F5:
                // Fire-and-forget: RecargarAsync captura sus propias excepciones.
                _ = RecargarAsync();
                return true;
            case Keys.Control | Keys.T:
                if (_btnTimbrar.Enabled) _btnTimbrar.PerformClick();
                return true;
            case Keys.Control | Keys.E:
                if (_btnErrores.Enabled) _btnErrores.PerformClick();
                return true;
            case Keys.Control | Keys.L:
                _btnLogs.PerformClick();
                return true;
            default:
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Solo para tests: invoca la misma lógica de atajos de teclado con un mensaje vacío.
    /// </summary>
    internal bool ProcessCmdKeyInterno(Keys keyData)
    {
        var msg = default(Message);
        return ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Refresco periódico del grid, disparado cada <see cref="IntervaloRefrescoGridMs"/> por el timer
    /// <see cref="_timerRefrescoGrid"/>. Reusa el mismo camino que F5 (<see cref="RecargarAsync"/>), así que
    /// hereda la guardia de OperationCanceled, la siembra del monitor y el resumen de tarjetas.
    /// </summary>
    private Task RefrescoAutomaticoGrid()
    {
        // The timer keeps running while a modal or progress operation has the form disabled. Those
        // ticks are skipped so a reload cannot race the operation in progress.
        if (!Enabled)
        {
            return Task.CompletedTask;
        }

        // EmpresaSeleccionada == null cubre "sin emisor aún" y el modo Todos: ambos esperan a una
        // carga manual.
        if (_filtros.EmpresaSeleccionada is null)
        {
            return Task.CompletedTask;
        }

        return RecargarAsync();
    }

    /// <summary>
    /// Agrega el sufijo de aviso al mensaje del grid cuando la última carga se recortó.
    /// </summary>
    private string AvisoRecorte() => _grid.UltimaCargaRecortada
        ? $" Se muestran los {GridCfdis.LimiteFilas:N0} más recientes — acote fechas o tipos para verlos todos."
        : string.Empty;

    internal Task DispararRefrescoAutomaticoGridParaTest() => RefrescoAutomaticoGrid();

    /// <summary>
    /// Consulta el estado de <c>Cfdi.Service</c> al abrir el Monitor y lo cachea en
    /// <see cref="_servicioLocalActivo"/>. Un error del detector deja el flag en falso, así que el
    /// botón de timbrar solo depende de la regla de <see cref="ActualizarEstadoBotonTimbrar"/>.
    /// </summary>
    private async Task ActualizarDeteccionServicioLocalAsync()
    {
        try
        {
            _servicioLocalActivo = await _sp.GetRequiredService<IDetectorServicioLocal>().EstaActivoAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            // A detector failure is treated as "service not running". Stamping is still checked
            // again just before it runs.
            _servicioLocalActivo = false;
        }

        ActualizarEstadoBotonTimbrar();
    }

    /// <summary>
    /// Recalcula el <c>Enabled</c> del botón «Timbrar» según la selección del grid y el bloqueo por
    /// servicio local activo.
    /// </summary>
    private void ActualizarEstadoBotonTimbrar()
        => _btnTimbrar.Enabled = ReglasTimbrado.PuedeTimbrar(_grid.FilasSeleccionadas, _servicioLocalActivo);

    /// <summary>
    /// Recalcula el <c>Enabled</c> de «Cambiar fecha CFDI» según la selección del grid.
    /// </summary>
    private void ActualizarEstadoBotonCambiarFecha()
        => _btnCambiarFecha.Enabled = ReglasCambioFecha.PuedeCambiarFecha(_grid.FilasSeleccionadas);

    /// <summary>
    /// Recalcula los botones «Muestra» —nombre dinámico según el tipo de la fila— y «Ver XML», que
    /// viven en el panel de acciones de la fila (encima del grid): hay fila seleccionada.
    /// </summary>
    private void ActualizarEstadoAccionesDeFila()
    {
        var fila = _grid.FilaSeleccionada;
        var hayFila = fila is not null;
        _btnMuestraFactura.Enabled = hayFila;
        _btnMuestraFactura.Text = TextoBotonMuestra(fila?.Tipo);
        _btnVerXml.Enabled = hayFila;
    }

    /// <summary>Nombre del botón «Muestra» según el tipo de la fila seleccionada (default Factura).</summary>
    internal static string TextoBotonMuestra(TipoComprobante? tipo) => tipo switch
    {
        TipoComprobante.Pago => "Muestra Pago",
        TipoComprobante.Traslado => "Muestra Traslado",
        TipoComprobante.Documento => "Muestra Documento",
        _ => "Muestra Factura",
    };

    /// <summary>
    /// Abre, de forma modal, el visor del comprobante seleccionado.
    /// </summary>
    private void AbrirVisor()
    {
        var fila = _grid.FilaSeleccionada;
        if (fila is null)
        {
            return;
        }

        using var visor = new VisorComprobanteForm(_sp, fila);
        visor.ShowDialog(this);
    }

    /// <summary>
    /// Abre, de forma modal, el visor de XML de la fila seleccionada.
    /// </summary>
    private void AbrirVerXml()
    {
        var fila = _grid.FilaSeleccionada;
        if (fila is null)
        {
            return;
        }

        using var visor = new VerXmlForm(_sp, fila);
        visor.ShowDialog(this);
    }

    /// <summary>
    /// Carga la lista de empresas/sucursales de supervisión. Avisa si <c>Nombres_Comerciales</c>
    /// está vacía.
    /// </summary>
    private async Task CargarEmpresasAsync()
    {
        try
        {
            IReadOnlyList<EmpresaSupervision> empresas;
            using (var scope = _sp.CreateScope())
            {
                empresas = await scope.ServiceProvider.GetRequiredService<IListaEmpresasSupervision>()
                    .ListarAsync().ConfigureAwait(true);
            }

            _filtros.CargarEmpresas(empresas);
            if (empresas.Count == 0)
            {
                _lblEstado.Text = "No hay emisores configurados (Nombres_Comerciales vacío).";
            }
        }
        catch (Exception ex)
        {
            _lblEstado.Text = "No se pudo cargar la lista de emisores: " + ex.Message;
        }
    }

    private void OnEmpresaCambiada(object? sender, EventArgs e)
    {
        ActualizarPillAmbiente();
        // «Todos» (EmpresaSeleccionada == null) mantiene habilitado «Errores de timbrado»;
        // «Verificar cancelaciones» y «Cancelaciones» requieren un emisor único.
        var empresaSeleccionada = _filtros.EmpresaSeleccionada is not null;
        _btnVerificarSat.Enabled = empresaSeleccionada;
        _btnErrores.Enabled = empresaSeleccionada || _filtros.EsTodos;
        _btnCancelaciones.Enabled = empresaSeleccionada;
        _ = RecargarAsync();
    }

    private void ActualizarPillAmbiente()
    {
        if (_filtros.EsTodos)
        {
            // Modo "Todos": el pill señala que el grid/tarjetas son agregados de varios emisores.
            Estilos.ActualizarPill(_pillAmbiente, "VARIOS EMISORES", TipoPill.Neutro);
            return;
        }

        var empresa = _filtros.EmpresaSeleccionada;
        if (empresa is null)
        {
            Estilos.ActualizarPill(_pillAmbiente, "AMBIENTE —", TipoPill.Neutro);
            return;
        }

        // Production is shown with the warning style so stamping against the live environment
        // stands out.
        var (texto, tipo) = empresa.EnProduccion
            ? ("PRODUCCIÓN", TipoPill.Aviso)
            : ("PRUEBAS", TipoPill.Neutro);
        Estilos.ActualizarPill(_pillAmbiente, texto, tipo);
    }

    /// <summary>
    /// Recarga el grid con los filtros del panel. Una consulta previa se cancela al iniciar una nueva:
    /// pulsar F5 dos veces seguidas o cambiar de filtro mientras hay una consulta lenta en curso no
    /// debe terminar pintando el grid más viejo encima del más nuevo. La guardia
    /// <see cref="_guardiaRecarga"/> descarta además resultados de consultas ya superadas.
    /// </summary>
    private async Task RecargarAsync()
    {
        if (_filtros.EsTodos)
        {
            await RecargarTodosAsync().ConfigureAwait(true);
            return;
        }

        var filtros = _filtros.ConstruirFiltros();
        if (filtros is null)
        {
            return;
        }

        // Cancel the previous query before starting a new one, so a slow earlier result cannot be
        // painted over a newer grid. The old source is disposed here because only the newest one
        // is kept in _ctsRecarga.
        _ctsRecarga?.Cancel();
        _ctsRecarga?.Dispose();
        var cts = new CancellationTokenSource();
        _ctsRecarga = cts;
        var ct = cts.Token;
        // Each reload takes a new sequence token. Only the holder of the latest token may write to
        // the grid, labels or cards, which covers queries that finish after being superseded but
        // never observed their cancellation.
        var miToken = _guardiaRecarga.Siguiente();

        try
        {
            _lblEstado.Text = "Consultando…";
            IReadOnlyList<CfdiResumenDto> filas;
            using (var scope = _sp.CreateScope())
            {
                filas = await scope.ServiceProvider.GetRequiredService<IRepositorioSupervisionCfdi>()
                    .BuscarAsync(filtros, ct).ConfigureAwait(true);
            }

            // Both checks are needed. The guard catches a newer reload that has already started,
            // and the token catches a cancellation that arrived after BuscarAsync returned without
            // throwing.
            if (!_guardiaRecarga.EsVigente(miToken) || ct.IsCancellationRequested)
            {
                return;
            }

            _grid.CargarDatos(filas);
            _lblEstado.Text = $"{filas.Count:N0} comprobante(s).{AvisoRecorte()}";
            ActualizarTarjetas(filas);

            IniciarMonitor(filtros);
            // The monitor's first immediate check runs once per form lifetime, and only after a
            // reload that has a non-blank RFC. Later reloads rely on the monitor's own schedule
            // after IniciarMonitor.
            if (!_primerCicloMonitorDisparado && !string.IsNullOrWhiteSpace(filtros.Rfc))
            {
                _primerCicloMonitorDisparado = true;
                _ = _monitor.VerificarAhoraAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Recarga superada por una nueva: no tocar UI.
        }
        catch (Exception ex)
        {
            // Errors from a superseded reload are dropped, so a stale failure message cannot
            // overwrite the status of the current query.
            if (!_guardiaRecarga.EsVigente(miToken) || ct.IsCancellationRequested)
            {
                return;
            }

            _lblEstado.Text = "Error al consultar: " + ex.Message;
        }
    }

    /// <summary>
    /// Modo "Todos" (<see cref="PanelFiltros.EsTodos"/>): consulta cada emisor y agrega los resultados.
    /// El monitor consulta por RFC, así que se detiene y el card «En proceso SAT» se resetea a 0: el
    /// último valor pintado sería obsoleto.
    /// </summary>
    private async Task RecargarTodosAsync()
    {
        _ctsRecarga?.Cancel();
        _ctsRecarga?.Dispose();
        var cts = new CancellationTokenSource();
        _ctsRecarga = cts;
        var ct = cts.Token;
        var miToken = _guardiaRecarga.Siguiente();

        try
        {
            _lblEstado.Text = "Consultando todos los emisores…";

            // Dos sucursales con el mismo RFC fiscal comparten una sola consulta: sin desduplicar, cada
            // sucursal hermana se contaría dos veces.
            var emisores = _filtros.Empresas
                .Where(e => !string.IsNullOrWhiteSpace(e.Rfc))
                .GroupBy(e => e.Rfc)
                .Select(g => g.First())
                .ToList();

            var acumulado = new List<(CfdiResumenDto fila, string emisor)>();

            using (var scope = _sp.CreateScope())
            {
                var repo = scope.ServiceProvider.GetRequiredService<IRepositorioSupervisionCfdi>();
                foreach (var emp in emisores)
                {
                    // Checked between issuers so a cancelled multi-issuer load stops before the
                    // next query. The query in progress also receives the token.
                    ct.ThrowIfCancellationRequested();
                    var filtros = _filtros.ConstruirFiltrosPara(emp.Rfc);
                    var filas = await repo.BuscarAsync(filtros, ct).ConfigureAwait(true);
                    foreach (var f in filas)
                    {
                        acumulado.Add((f, emp.Nombre));
                    }
                }
            }

            if (!_guardiaRecarga.EsVigente(miToken) || ct.IsCancellationRequested)
            {
                return;
            }

            // Rows from all issuers are merged into one list and sorted newest first by Fecha. The
            // per-issuer order is not kept.
            acumulado.Sort((a, b) => b.fila.Fecha.CompareTo(a.fila.Fecha));
            _grid.CargarDatosAgregado(acumulado);

            _lblEstado.Text = $"{acumulado.Count:N0} comprobante(s) · " +
                              $"{emisores.Count:N0} emisor(es).{AvisoRecorte()}";
            ActualizarTarjetas(acumulado.Select(a => a.fila).ToList());

            // El monitor consulta por RFC; sin un RFC único queda detenido hasta la próxima recarga
            // de un emisor único.
            _cardEnProceso.Valor = 0;
            _monitor.Detener();
            // The pill is refreshed here so it shows "VARIOS EMISORES" once the aggregated data is
            // on screen.
            ActualizarPillAmbiente();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!_guardiaRecarga.EsVigente(miToken) || ct.IsCancellationRequested)
            {
                return;
            }

            _lblEstado.Text = "Error al consultar: " + ex.Message;
        }
    }

    private void ActualizarTarjetas(IReadOnlyList<CfdiResumenDto> filas)
    {
        _cardPendientes.Valor = filas.Count(f => f.Estado == EstadoFiscalCfdi.SinTimbrar);
        _cardVigentes.Valor = filas.Count(f => f.Estado == EstadoFiscalCfdi.Vigente);
        _cardCancelados.Valor = filas.Count(f => f.Estado == EstadoFiscalCfdi.Cancelado);
    }

    private async Task OnTimbrarClickAsync()
    {
        var filas = _grid.FilasSeleccionadas;
        if (!ReglasTimbrado.PuedeTimbrar(filas, _servicioLocalActivo))
        {
            if (_servicioLocalActivo)
            {
                _lblEstado.Text = "Cfdi.Service está activo en este equipo — timbrado bloqueado para evitar colisión.";
            }
            ActualizarEstadoBotonTimbrar();
            return;
        }

        var objetivos = filas
            .Select(f => new ObjetivoTimbrado(f.Tipo, f.Folio, f.Serie, f.Receptor, f.Total, f.Moneda))
            .ToList();
        await TimbrarObjetivosAsync(objetivos).ConfigureAwait(true);
    }

    /// <summary>
    /// Ejecución de timbrado de una lista de objetivos — la comparten «Timbrar» y «Reintentar
    /// timbrado» (desde el formulario de errores). El bloqueo por servicio local se re-chequea ANTES
    /// del diálogo de confirmación: el flag se cachea al abrir el Monitor, pero el servicio puede
    /// haber arrancado después.
    /// </summary>
    internal async Task TimbrarObjetivosAsync(IReadOnlyList<ObjetivoTimbrado> objetivos)
    {
        if (objetivos.Count == 0)
        {
            return;
        }

        // The service state is queried again instead of trusting _servicioLocalActivo, because the
        // service may have started after the form opened. This runs before any dialog, so the
        // operator is never asked to confirm a run that would be refused.
        _servicioLocalActivo = await _sp.GetRequiredService<IDetectorServicioLocal>()
            .EstaActivoAsync(CancellationToken.None).ConfigureAwait(true);
        if (_servicioLocalActivo)
        {
            _lblEstado.Text = "Cfdi.Service está activo en este equipo — timbrado bloqueado para evitar colisión.";
            ActualizarEstadoBotonTimbrar();
            return;
        }

        var empresa = _filtros.EmpresaSeleccionada;
        if (empresa is null)
        {
            // Sin empresa no hay a quién timbrar.
            return;
        }
        var forzarSandbox = _chkForzarSandbox.Checked;
        // The checkbox only expresses a preference. IResolutorAmbientePac decides the real
        // environment together with the issuer's EnProduccion flag, and the confirmation dialog
        // receives the production flag as its negation.
        var requestedAmbiente = forzarSandbox ? AmbientePacSolicitado.ForzarSandbox : AmbientePacSolicitado.Auto;
        var ambientePruebas = _sp.GetRequiredService<IResolutorAmbientePac>()
            .EsAmbientePruebas(empresa.EnProduccion, requestedAmbiente);

        using var confirmar = new ConfirmarTimbradoDialog(!ambientePruebas, empresa.Rfc, objetivos);
        if (confirmar.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _btnTimbrar.Enabled = false;
        // The progress dialog is modeless and disposes itself on FormClosed. For that reason it is
        // not wrapped in using; a using would dispose it while it is still on screen.
        var progresoDialog = new ProgresoTimbradoDialog(objetivos.Count);
        using var cts = new CancellationTokenSource();
        progresoDialog.CancelarClick += (_, _) => cts.Cancel();
        progresoDialog.FormClosed += (_, _) =>
        {
            progresoDialog.Dispose();
            Enabled = true;
            RecargarAsync();
            ActualizarEstadoBotonTimbrar();
        };
        var progreso = new Progress<ProgresoTimbradoLote>(p => progresoDialog.ActualizarProgreso(p));

        // The batch is started before the dialog is shown, so progress reports may arrive as soon
        // as the window appears. Progress<T> posts them back to the UI thread captured here.
        var timbradoTask = _sp.GetRequiredService<IServicioTimbradoSupervisor>()
            .TimbrarLoteAsync(objetivos, forzarSandbox, progreso, cts.Token);

        // The main form is disabled while the modeless dialog runs. It is only re-enabled when the
        // dialog closes, not when the task ends, because the summary stays on screen until the
        // operator closes it.
        Enabled = false;
        progresoDialog.Show(this);
        var resultados = await timbradoTask.ConfigureAwait(true);
        progresoDialog.MostrarResumen(resultados);
    }

    private async Task OnErroresClickAsync()
    {
        var empresas = new List<EmpresaSupervision>();
        if (_filtros.EsTodos)
        {
            // El formulario de errores filtra por Comercial: una consulta por Comercial distinto, para
            // no mostrar cada error dos veces.
            empresas = _filtros.Empresas
                .GroupBy(e => e.Comercial)
                .Select(g => g.First())
                .ToList();
        }
        else if (_filtros.EmpresaSeleccionada is { } e1)
        {
            empresas.Add(e1);
        }
        else
        {
            return;
        }

        if (empresas.Count == 0)
        {
            return;
        }

        // Fechas y tipos salen de los filtros del panel; cada empresa se consulta por separado con su
        // Comercial.
        var baseFiltros = _filtros.ConstruirFiltrosPara(empresas[0].Rfc);

        var errores = new List<ErrorTimbradoResumenDto>();
        try
        {
            using (var scope = _sp.CreateScope())
            {
                var repo = scope.ServiceProvider.GetRequiredService<IRepositorioErroresTimbrado>();
                foreach (var emp in empresas)
                {
                    var filtros = new FiltrosErroresTimbrado(
                        Comercial: emp.Comercial,
                        FechaDesde: baseFiltros.FechaDesde,
                        FechaHasta: baseFiltros.FechaHasta,
                        Tipos: baseFiltros.Tipos,
                        TextoClasificacion: null);
                    var filas = await repo.BuscarAsync(filtros, CancellationToken.None).ConfigureAwait(true);
                    errores.AddRange(filas);
                }
            }
        }
        catch (Exception ex)
        {
            _lblEstado.Text = "No se pudieron cargar los errores de timbrado: " + ex.Message;
            return;
        }

        // Orden global por FechaRegistro descendente sobre el listado combinado de todas las empresas.
        var ordenados = errores.OrderByDescending(e => e.FechaRegistro).ToList();
        _lblEstado.Text = $"{ordenados.Count:N0} error(es) de timbrado.";
        using var form = new ErroresTimbradoForm(ordenados);
        if (form.ShowDialog(this) == DialogResult.OK && form.ReintentarObjetivo is { } objetivo)
        {
            await TimbrarObjetivosAsync(new[] { objetivo }).ConfigureAwait(true);
        }
    }

    private Task OnLogsClickAsync()
    {
        // The scope and the readers live only for as long as the modal form is open, because
        // ShowDialog blocks until it closes.
        using var scope = _sp.CreateScope();
        var lectorLocal = scope.ServiceProvider.GetRequiredService<ILectorLogsLocal>();
        var lectorRemoto = scope.ServiceProvider.GetRequiredService<ILectorLogsRemoto>();
        var detectorServicio = scope.ServiceProvider.GetRequiredService<IDetectorServicioLocal>();
        using var form = new LogsForm(lectorLocal, lectorRemoto, detectorServicio);
        form.ShowDialog(this);
        return Task.CompletedTask;
    }

    private async Task OnCambiarFechaClickAsync()
    {
        var filas = _grid.FilasSeleccionadas;
        if (!ReglasCambioFecha.PuedeCambiarFecha(filas))
        {
            return;
        }

        var empresa = _filtros.EmpresaSeleccionada;
        if (empresa is null)
        {
            return;
        }

        using var dialog = new CambiarFechaDialog(filas);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Every selected row gets the same new date and reason. The row's current Fecha is sent as
        // the previous value.
        var solicitudes = filas
            .Select(c => new SolicitudCambioFecha(c.Tipo, c.Folio, empresa.Rfc, c.Fecha, dialog.FechaNueva, dialog.Razon))
            .ToList();

        _btnCambiarFecha.Enabled = false;
        _lblEstado.Text = "Cambiando fecha…";
        IReadOnlyList<ResultadoCambioFecha> resultados;
        try
        {
            resultados = await _sp.GetRequiredService<IServicioCambioFecha>()
                .CambiarFechasAsync(solicitudes, CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cambiar fecha CFDI", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ActualizarEstadoBotonCambiarFecha();
            return;
        }

        var exitosos = resultados.Count(r => r.Exito);
        var fallidos = resultados.Where(r => !r.Exito).ToList();
        var mensaje = fallidos.Count == 0
            ? $"{exitosos} comprobante(s) actualizados."
            : $"{exitosos} actualizados, {fallidos.Count} con problema:\n" +
              string.Join("\n", fallidos.Select(f => $"· Folio {f.Solicitud.Folio}: {f.MensajeError}"));

        MessageBox.Show(this, mensaje, "Cambiar fecha CFDI",
            MessageBoxButtons.OK, fallidos.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        // The reload runs before the button state is recalculated, so the button reflects the
        // refreshed selection and data.
        await RecargarAsync().ConfigureAwait(true);
        ActualizarEstadoBotonCambiarFecha();
    }

    internal void OnCicloMonitorCompletado(object? sender, CicloMonitorCompletado e)
    {
        if (IsDisposed)
        {
            return;
        }

        if (IsHandleCreated)
        {
            try
            {
                // CicloCompletado may be raised from a non-UI thread, so the update is marshalled
                // with BeginInvoke once a handle exists. Without a handle there is no message loop
                // to post to, so it is applied inline.
                BeginInvoke(new Action(() => AplicarCicloMonitor(e)));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke sin handle alcanzable: la ventana se está cerrando.
            }
            return;
        }

        AplicarCicloMonitor(e);
    }

    private void AplicarCicloMonitor(CicloMonitorCompletado e)
    {
        if (IsDisposed)
        {
            return;
        }

        var acuseFaltante = 0;
        var enProceso = 0;
        foreach (var r in e.Resultados)
        {
            _grid.MarcarClasificacion(r.Candidato.Tipo, r.Candidato.Folio, r.Clasificacion);

            if (r.Clasificacion == ClasificacionCancelacion.AcuseFaltante)
            {
                acuseFaltante++;
            }
            else if (r.Clasificacion == ClasificacionCancelacion.EnProceso)
            {
                enProceso++;
            }
        }

        _lblMonitor.Text = TextoAvisoMonitor(e.Seguimiento, enProceso, e.Momento);
        _cardEnProceso.Valor = enProceso;

        if (acuseFaltante > 0)
        {
            _lblEstado.Text = $"{acuseFaltante:N0} cancelación(es) asentaron en el SAT sin acuse en BD — " +
                              "use «Backfill acuse» (click derecho sobre la fila).";
        }
    }

    /// <summary>
    /// Aviso de la franja del monitor para una corrida terminada. Con seguimiento persistido
    /// (<see cref="ResumenCicloSeguimiento"/>) habla de las cancelaciones pendientes: la más antigua,
    /// las que están por vencer y las fallidas. Un ciclo sin seguimiento cae a la frase de
    /// <see cref="TextoMonitor"/>.
    /// </summary>
    internal static string TextoAvisoMonitor(
        ResumenCicloSeguimiento? seguimiento, int enProcesoLegacy, DateTime momento)
    {
        if (seguimiento is null)
        {
            return TextoMonitor(enProcesoLegacy, momento);
        }

        if (!seguimiento.Habilitado)
        {
            // Se nombra lo que deja de ocurrir en vez de dejar un conteo en cero.
            return "Seguimiento de cancelaciones deshabilitado — este aviso no refleja cancelaciones pendientes.";
        }

        // UtcNow capturado una vez: la MISMA referencia de tiempo decide "más viejo" y "por vencer"
        // para toda la corrida.
        var ahora = DateTime.UtcNow;
        // Pending items without a request time are left out of the wait calculation. If none have
        // one, the oldest wait passed on is null, not zero.
        var maxEspera = seguimiento.Pendientes
            .Where(p => p.SolicitadaUtc.HasValue)
            .Select(p => ahora - p.SolicitadaUtc!.Value)
            .ToList();
        var maxEsperaFila = maxEspera.Count > 0 ? maxEspera.Max() : (TimeSpan?)null;

        var porVencer = seguimiento.Pendientes.Count(p =>
            p.PlazoLimiteUtc is { } plazo && plazo > ahora && plazo - ahora <= UmbralPorVencerAviso);

        return CancelacionesForm.TextoAviso(
            seguimiento.Pendientes.Count, maxEsperaFila, porVencer, seguimiento.Fallidos);
    }

    private void SeleccionarFilaConClickDerecho(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0)
        {
            return;
        }

        // A right click on a row outside the current selection replaces the selection with that
        // row, so the context menu acts on the row under the cursor. A right click inside an
        // existing multi-selection keeps it. Header clicks (RowIndex < 0) are ignored.
        var fila = _grid.Grid.Rows[e.RowIndex];
        if (fila.Selected)
        {
            return;
        }

        _grid.Grid.ClearSelection();
        fila.Selected = true;
    }

    /// <summary>
    /// El menú contextual se abre siempre; cada item se habilita solo si alguna fila seleccionada
    /// tiene la clasificación a la que aplica. Un item sin aplicabilidad queda deshabilitado, no
    /// oculto, así el operador ve que existe la acción.
    /// </summary>
    private void ActualizarMenuRemedios()
    {
        var clasificaciones = _grid.FilasSeleccionadas
            .Select(f => _grid.ClasificacionDe(f.Tipo, f.Folio))
            .ToList();
        // The menu always opens. Items are enabled only when some selected row has the matching
        // classification, and stay visible when disabled.
        _menuBackfill.Enabled = clasificaciones.Contains(ClasificacionCancelacion.AcuseFaltante);
        _menuCancelarSat.Enabled = clasificaciones.Contains(ClasificacionCancelacion.ExposicionLegal);
    }

    private async Task OnVerificarClickAsync()
    {
        if (_filtros.EmpresaSeleccionada is null)
        {
            return;
        }

        // Only rows with a UUID can be checked against the SAT. Traslado rows are always excluded
        // from the cancellation check.
        var objetivos = _grid.Filas
            .Where(f => !string.IsNullOrWhiteSpace(f.Uuid) && f.Tipo != TipoComprobante.Traslado)
            .ToList();
        if (objetivos.Count == 0)
        {
            _lblEstado.Text = "No hay comprobantes timbrados que verificar en el grid (se requiere UUID).";
            return;
        }

        // Earlier classifications are cleared first, so rows not reached in this run (cancelled
        // early or failed) show no stale value.
        _grid.LimpiarClasificaciones();
        _btnVerificarSat.Enabled = false;

        var progreso = new ProgresoOperacionDialog("Verificando contra el SAT", objetivos.Count);
        using var cts = new CancellationTokenSource();
        progreso.CancelarClick += (_, _) => cts.Cancel();
        progreso.FormClosed += (_, _) =>
        {
            progreso.Dispose();
            Enabled = true;
            _btnVerificarSat.Enabled = _filtros.EmpresaSeleccionada is not null;
        };
        Enabled = false;
        progreso.Show(this);

        var conteos = new Dictionary<ClasificacionCancelacion, int>();
        var sinVerificar = 0;

        try
        {
            using var scope = _sp.CreateScope();
            var repositorio = scope.ServiceProvider.GetRequiredService<IRepositorioCandidatosCancelacion>();
            var consultaSat = scope.ServiceProvider.GetRequiredService<IConsultaEstadoSat>();

            for (var i = 0; i < objetivos.Count; i++)
            {
                // Cancellation is polled at the top of each item so a stop between queries still
                // reaches the finally block and reports partial counts.
                if (cts.IsCancellationRequested)
                {
                    break;
                }

                var fila = objetivos[i];
                progreso.ActualizarProgreso(i, GridCfdis.EtiquetaTipo(fila.Tipo) + " " + GridCfdis.FolioConFiscal(fila.Serie, fila.Folio));

                // Espaciado entre consultas consecutivas al SAT.
                if (i > 0)
                {
                    try
                    {
                        // The 300 ms spacing applies only between consecutive queries. For
                        // example, 10 rows add about 2.7 s of waiting. Cancelling during the wait
                        // leaves the loop, and finally still writes the summary.
                        await Task.Delay(EspaciadoConsultaSat, cts.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }

                try
                {
                    var candidato = await repositorio.ObtenerPorFolioAsync(fila.Tipo, fila.Folio, cts.Token).ConfigureAwait(true);
                    ClasificacionCancelacion clasificacion;
                    if (candidato is null)
                    {
                        clasificacion = ClasificacionCancelacion.NoEncontrado;
                    }
                    else
                    {
                        var sat = await consultaSat.ConsultarAsync(
                            candidato.RfcEmisor, candidato.RfcReceptor, candidato.Total, candidato.Uuid, cts.Token).ConfigureAwait(true);
                        // The classification compares the ERP and CFDI cancellation flags with the
                        // SAT answer. A folio missing from the candidate repository becomes
                        // NoEncontrado without querying the SAT.
                        clasificacion = AuditorCancelacion.Clasificar(candidato.CanceladoErp, candidato.CanceladoCfdi, sat);
                    }

                    _grid.MarcarClasificacion(fila.Tipo, fila.Folio, clasificacion);
                    // GetValueOrDefault yields 0 for a classification seen for the first time, so
                    // the dictionary needs no pre-seeding.
                    conteos[clasificacion] = conteos.GetValueOrDefault(clasificacion) + 1;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    sinVerificar++;
                }
            }
        }
        finally
        {
            var resumen = ResumenVerificacion(
                conteos.GetValueOrDefault(ClasificacionCancelacion.Conforme),
                conteos.GetValueOrDefault(ClasificacionCancelacion.AcuseFaltante),
                conteos.GetValueOrDefault(ClasificacionCancelacion.ExposicionLegal),
                conteos.GetValueOrDefault(ClasificacionCancelacion.EnProceso),
                conteos.GetValueOrDefault(ClasificacionCancelacion.NoEncontrado),
                sinVerificar,
                DateTime.Now);
            _lblEstado.Text = resumen;
            // El detalle por fila queda en la columna Clasificación del grid; el diálogo solo muestra
            // el resumen.
            progreso.MostrarResumen(resumen, Array.Empty<ResumenOperacionFila>());
        }
    }

    private async Task OnConsultarSatClickAsync()
    {
        // Se consultan las filas seleccionadas con UUID; si no hay ninguna, todas las filas del grid
        // con UUID.
        var seleccionados = _grid.FilasSeleccionadas
            .Where(f => !string.IsNullOrWhiteSpace(f.Uuid))
            .ToList();
        // The selected rows with a UUID win. Only when none qualify is the whole grid used, so a
        // selection made only of rows without UUID falls back to all rows.
        var objetivos = seleccionados.Count > 0
            ? seleccionados
            : _grid.Filas.Where(f => !string.IsNullOrWhiteSpace(f.Uuid)).ToList();
        if (objetivos.Count == 0)
        {
            _lblEstado.Text = "No hay comprobantes timbrados que consultar (se requiere UUID).";
            return;
        }

        _btnConsultarSat.Enabled = false;

        var progreso = new ProgresoOperacionDialog("Consultando el estado en el SAT", objetivos.Count);
        using var cts = new CancellationTokenSource();
        progreso.CancelarClick += (_, _) => cts.Cancel();
        progreso.FormClosed += (_, _) =>
        {
            progreso.Dispose();
            Enabled = true;
            _btnConsultarSat.Enabled = true;
        };
        Enabled = false;
        progreso.Show(this);

        var vigentes = 0;
        var cancelados = 0;
        var noEncontrados = 0;
        var sinConsultar = 0;
        var discrepancias = 0;

        try
        {
            using var scope = _sp.CreateScope();
            var repositorio = scope.ServiceProvider.GetRequiredService<IRepositorioCandidatosCancelacion>();
            var consultaSat = scope.ServiceProvider.GetRequiredService<IConsultaEstadoSat>();

            for (var i = 0; i < objetivos.Count; i++)
            {
                if (cts.IsCancellationRequested)
                {
                    break;
                }

                var fila = objetivos[i];
                progreso.ActualizarProgreso(i, GridCfdis.EtiquetaTipo(fila.Tipo) + " " + GridCfdis.FolioConFiscal(fila.Serie, fila.Folio));

                if (i > 0)
                {
                    try
                    {
                        await Task.Delay(EspaciadoConsultaSat, cts.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }

                try
                {
                    var candidato = await repositorio.ObtenerPorFolioAsync(fila.Tipo, fila.Folio, cts.Token).ConfigureAwait(true);
                    if (candidato is null)
                    {
                        // Sin el CFDI en BD no hay con qué preguntar al SAT (RFCs/total/UUID): se marca
                        // la fila como "Sin XML" y cuenta como sin consultar.
                        _grid.MarcarSat(fila.Tipo, fila.Folio, "Sin XML", TipoPill.Neutro);
                        sinConsultar++;
                        continue;
                    }

                    var sat = await consultaSat.ConsultarAsync(
                        candidato.RfcEmisor, candidato.RfcReceptor, candidato.Total, candidato.Uuid, cts.Token).ConfigureAwait(true);

                    var (etiqueta, estiloPill) = DescribirEstadoSat(sat);
                    // A discrepancy only adds the warning prefix and error style. The row is still
                    // counted once in its SAT-state bucket below.
                    if (Discrepa(fila.Estado, sat.Estado))
                    {
                        // El ERP y el SAT discrepan: se marca el pill con el mensaje enriquecido para
                        // que sea imposible no advertirlo al supervisor mientras mira el grid.
                        etiqueta = "⚠ " + etiqueta;
                        estiloPill = TipoPill.Error;
                        discrepancias++;
                    }

                    _grid.MarcarSat(fila.Tipo, fila.Folio, etiqueta, estiloPill);

                    switch (sat.Estado)
                    {
                        case EstadoSat.Vigente:
                            vigentes++;
                            break;
                        case EstadoSat.Cancelado:
                            cancelados++;
                            break;
                        // Every SAT state other than Vigente and Cancelado is counted as "no
                        // encontrado", matching the label DescribirEstadoSat gives it.
                        default:
                            noEncontrados++;
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    sinConsultar++;
                }
            }
        }
        finally
        {
            // El detalle por fila se pinta sobre el grid principal; el diálogo solo muestra el resumen.
            var resumen = ResumenConsultaSat(vigentes, cancelados, noEncontrados, discrepancias, sinConsultar);
            _lblEstado.Text = resumen;
            progreso.MostrarResumen(resumen, Array.Empty<ResumenOperacionFila>());
        }
    }

    /// <summary>
    /// Etiqueta visible + estilo del pill en el grid para cada estado SAT:
    /// «Vigente» (<see cref="EstadoSat.Vigente"/>), «Cancelado · &lt;status&gt;»
    /// (<see cref="EstadoSat.Cancelado"/>), «No encontrado» (cualquier otro estado).
    /// </summary>
    internal static (string Etiqueta, TipoPill Estilo) DescribirEstadoSat(EstadoSatCfdi sat) => sat.Estado switch
    {
        EstadoSat.Vigente => ("Vigente", TipoPill.Ok),
        EstadoSat.Cancelado when !string.IsNullOrWhiteSpace(sat.EstatusCancelacion)
            => ("Cancelado · " + sat.EstatusCancelacion, TipoPill.Neutro),
        EstadoSat.Cancelado => ("Cancelado", TipoPill.Neutro),
        _ => ("No encontrado", TipoPill.Aviso),
    };

    /// <summary>
    /// True si el estado del ERP y el estado del SAT se contradicen:
    /// <list type="bullet">
    /// <item><description>ERP dice <b>vigente</b> pero el SAT dice <b>cancelado</b>: el operador ve en
    /// el grid un CFDI aún válido que en el SAT ya no lo es.</description></item>
    /// <item><description>ERP dice <b>cancelado</b> pero el SAT dice <b>vigente</b>: cancelación sin
    /// efecto fiscal.</description></item>
    /// </list>
    /// Cualquier otra combinación (incluida SAT <see cref="EstadoSat.NoEncontrado"/>) NO se reporta aquí:
    /// el grid ya la señaliza con el pill «No encontrado».
    /// </summary>
    internal static bool Discrepa(EstadoFiscalCfdi erp, EstadoSat sat) => (erp, sat) switch
    {
        (EstadoFiscalCfdi.Vigente, EstadoSat.Cancelado) => true,
        (EstadoFiscalCfdi.Cancelado, EstadoSat.Vigente) => true,
        _ => false,
    };

    /// <summary>
    /// Texto del resumen de una corrida de «Consultar SAT»: cuenta por bucket — Vigente, Cancelado,
    /// No encontrado, sin consultar — y cierra con la cantidad de discrepancias ERP↔SAT si las hubo
    /// (ver <see cref="Discrepa"/>). «No encontrado» y «sin consultar» se omiten cuando están en cero.
    /// Las discrepancias se repiten aquí aunque ya se marquen en el pill, porque el operador puede
    /// estar mirando otra parte del grid.
    /// </summary>
    internal static string ResumenConsultaSat(
        int vigentes, int cancelados, int noEncontrados, int discrepancias, int sinConsultar)
    {
        var partes = new List<string> { $"{vigentes:N0} vigente(s)", $"{cancelados:N0} cancelado(s)" };
        if (noEncontrados > 0)
        {
            partes.Add($"{noEncontrados:N0} no encontrado(s)");
        }

        if (sinConsultar > 0)
        {
            partes.Add($"{sinConsultar:N0} sin consultar");
        }

        var resumen = "SAT: " + string.Join(" · ", partes) + ".";
        if (discrepancias > 0)
        {
            resumen += $" ⚠ {discrepancias:N0} discrepancia(s) contra el ERP.";
        }

        return resumen;
    }

    private async Task OnRemedioClickAsync(ClasificacionCancelacion clasificacion)
    {
        var empresa = _filtros.EmpresaSeleccionada;
        if (empresa is null)
        {
            return;
        }

        // Only selected rows whose current grid classification matches the chosen remedy are
        // processed. Other selected rows are silently skipped.
        var objetivos = _grid.FilasSeleccionadas
            .Where(f => _grid.ClasificacionDe(f.Tipo, f.Folio) == clasificacion)
            .ToList();
        if (objetivos.Count == 0)
        {
            return;
        }

        var verbo = clasificacion == ClasificacionCancelacion.AcuseFaltante ? "Backfill acuse" : "Cancelar en SAT";

        // One reason dialog is shown for the whole batch and takes the first target's type. Every
        // row is then cancelled with that same reason and user.
        using var motivoDlg = new MotivoCancelacionDialog(objetivos[0].Tipo);
        if (motivoDlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Remedies never take the "Forzar sandbox" checkbox into account. The environment always
        // comes from automatic selection plus the issuer's flag.
        var ambientePruebas = _sp.GetRequiredService<IResolutorAmbientePac>()
            .EsAmbientePruebas(empresa.EnProduccion, AmbientePacSolicitado.Auto);
        var objetivosCancelacion = objetivos
            .Select(f => new ObjetivoCancelacion(f.Tipo, f.Folio, f.Serie, f.Receptor, f.Uuid ?? string.Empty))
            .ToList();

        using (var confirmar = new ConfirmarCancelacionDialog(!ambientePruebas, empresa.Rfc, verbo, motivoDlg.Motivo, objetivosCancelacion))
        {
            if (confirmar.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
        }

        var progreso = new ProgresoOperacionDialog(verbo, objetivos.Count);
        using var cts = new CancellationTokenSource();
        progreso.CancelarClick += (_, _) => cts.Cancel();
        progreso.FormClosed += (_, _) =>
        {
            progreso.Dispose();
            Enabled = true;
            // The grid is reloaded when the progress dialog closes, so classifications and states
            // reflect the cancellations just sent.
            _ = RecargarAsync();
        };
        Enabled = false;
        progreso.Show(this);

        // The user number is formatted with the invariant culture so the text sent does not depend
        // on regional settings.
        var usuario = motivoDlg.Usuario.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var resumen = new List<ResumenOperacionFila>(objetivos.Count);

        for (var i = 0; i < objetivos.Count; i++)
        {
            if (cts.IsCancellationRequested)
            {
                break;
            }

            var fila = objetivos[i];
            progreso.ActualizarProgreso(i, GridCfdis.EtiquetaTipo(fila.Tipo) + " " + GridCfdis.FolioConFiscal(fila.Serie, fila.Folio));

            if (i > 0)
            {
                try
                {
                    // The 500 ms spacing goes between cancellations. Cancelling during the wait
                    // stops the loop without adding a row to the summary.
                    await Task.Delay(EspaciadoRemedios, cts.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            try
            {
                string? formaPago = null;
                ResultadoFachadaCancelacion respuesta;
                // Each cancellation gets its own DI scope, so scoped services are not reused from
                // one folio to the next.
                using (var scope = _sp.CreateScope())
                {
                    var fachada = scope.ServiceProvider.GetRequiredService<IFachadaTimbrado>();
                    respuesta = await fachada.CancelarAsync(fila.Tipo, fila.Folio, usuario, motivoDlg.Motivo, formaPago, cts.Token).ConfigureAwait(true);
                }

                resumen.Add(new ResumenOperacionFila(
                    GridCfdis.FolioConFiscal(fila.Serie, fila.Folio),
                    respuesta.Aceptada ? "OK" : "Error",
                    respuesta.Aceptada ? (respuesta.CodigoEstatus ?? respuesta.Mensaje) : respuesta.Mensaje));
            }
            catch (OperationCanceledException)
            {
                resumen.Add(new ResumenOperacionFila(
                    GridCfdis.FolioConFiscal(fila.Serie, fila.Folio), "Error", "Operación cancelada"));
                break;
            }
            catch (Exception ex)
            {
                resumen.Add(new ResumenOperacionFila(
                    GridCfdis.FolioConFiscal(fila.Serie, fila.Folio), "Error", ex.Message));
            }
        }

        var correctos = resumen.Count(r => r.Resultado == "OK");
        // The error count is computed from the summary rows, and the total is the full target
        // count. A run stopped early therefore shows fewer processed rows than the "de N" total.
        // For example, with 2 OK and 1 error out of 5, the text reads "2 correcto(s), 1 con error
        // de 5".
        progreso.MostrarResumen($"{verbo}: {correctos:N0} correcto(s), {resumen.Count - correctos:N0} con error de {objetivos.Count:N0}.", resumen);
    }

    internal static string ResumenVerificacion(
        int conformes, int acuseFaltante, int exposicionLegal, int enProceso, int noEncontrados, int sinVerificar, DateTime momento)
    {
        var resumen = $"Verificación SAT: {conformes:N0} conformes, {acuseFaltante:N0} acuse faltante, " +
                      $"{exposicionLegal:N0} exposición legal, {enProceso:N0} en proceso, " +
                      $"{noEncontrados:N0} no encontrados · {momento:HH\\:mm}";
        // "sin verificar" is added only when it is nonzero. The other buckets are always printed,
        // even at zero.
        return sinVerificar > 0 ? $"{resumen} · {sinVerificar:N0} sin verificar" : resumen;
    }

    internal static string TextoMonitor(int enProceso, DateTime ultimaVerificacion)
        => $"Monitoreando {enProceso:N0} cancelación(es) en proceso · última verificación {ultimaVerificacion:HH\\:mm}";

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timerRefrescoGrid.Stop();
            _timerRefrescoGrid.Dispose();
            // The handler is unhooked before the monitor is stopped, so a cycle finishing during
            // disposal cannot call back into a disposed form.
            _monitor.CicloCompletado -= OnCicloMonitorCompletado;
            _monitor.Detener();
            _menuRemedios.Dispose();
            _ctsRecarga?.Dispose();
        }

        base.Dispose(disposing);
    }

    private Control ConstruirHeader()
    {
        var franja = new PanelFranja { Dock = DockStyle.Fill };
        var titulo = new Label
        {
            Text = "Supervisión de comprobantes",
            Font = new Font("Segoe UI Semibold", 16.5f, FontStyle.Regular),
            ForeColor = Estilos.TextoSobreFranja,
            BackColor = Color.Transparent,
            AutoSize = true,
        };
        franja.Controls.Add(_pillAmbiente);
        franja.Controls.Add(_btnActualizar);
        franja.Controls.Add(titulo);
        // The title sits on the left and the pill on the right. The update button sits 12 px to
        // the pill's left. The layout is recomputed whenever the strip or any of these controls
        // resizes, since the pill and button autosize with their text.
        void Centrar(object? _ = null, EventArgs? __ = null)
        {
            titulo.Location = new Point(24, Math.Max(0, (franja.Height - titulo.Height) / 2));
            _pillAmbiente.Location = new Point(
                franja.Width - _pillAmbiente.Width - 24,
                Math.Max(0, (franja.Height - _pillAmbiente.Height) / 2));
            _btnActualizar.Location = new Point(
                _pillAmbiente.Left - _btnActualizar.Width - 12,
                Math.Max(0, (franja.Height - _btnActualizar.Height) / 2));
        }

        franja.Resize += Centrar;
        titulo.SizeChanged += Centrar;
        _btnActualizar.SizeChanged += Centrar;
        _pillAmbiente.SizeChanged += Centrar;
        Centrar();
        return franja;
    }

    private Control ConstruirTarjetas()
    {
        var fila = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Estilos.Fondo,
            Padding = new Padding(16, 12, 16, 8),
        };
        fila.Controls.Add(_cardPendientes);
        fila.Controls.Add(_cardVigentes);
        fila.Controls.Add(_cardCancelados);
        fila.Controls.Add(_cardEnProceso);
        return fila;
    }

    private Control EnvolverGrid()
    {
        var marco = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Estilos.Superficie,
            Padding = new Padding(16, 0, 16, 0),
        };
        marco.Controls.Add(_grid);
        marco.Controls.Add(ConstruirAccionesDeFila());
        return marco;
    }

    /// <summary>
    /// Barra de acciones de la fila seleccionada («Muestra», «Ver XML», «Cambiar fecha CFDI») sobre el grid.
    /// </summary>
    private Control ConstruirAccionesDeFila()
    {
        var fila = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Estilos.Superficie,
            Padding = new Padding(0, 4, 0, 4),
        };
        // With RightToLeft flow, the first control added ends up rightmost. "Muestra" therefore
        // sits at the right edge, followed by "Ver XML" and "Cambiar fecha" to its left.
        fila.Controls.Add(_btnMuestraFactura);
        fila.Controls.Add(_btnVerXml);
        fila.Controls.Add(_btnCambiarFecha);
        return fila;
    }

    private Control EnvolverFiltros()
    {
        var marco = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Estilos.Superficie,
            Padding = new Padding(16, 8, 16, 8),
        };
        marco.Controls.Add(_filtros);
        return marco;
    }

    private Control ConstruirBarraAcciones()
    {
        var tabla = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Estilos.Fondo,
            Padding = new Padding(16, 8, 16, 8),
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var derecha = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = true,
            BackColor = Estilos.Fondo,
        };
        // RightToLeft flow puts "Timbrar" at the far right, and the later buttons are laid out
        // progressively to its left.
        derecha.Controls.Add(_btnTimbrar);
        derecha.Controls.Add(_chkForzarSandbox);
        derecha.Controls.Add(_btnConsultarSat);
        derecha.Controls.Add(_btnVerificarSat);
        derecha.Controls.Add(_btnCancelaciones);
        derecha.Controls.Add(_btnErrores);
        derecha.Controls.Add(_btnLogs);

        tabla.Controls.Add(_lblEstado, 0, 0);
        tabla.Controls.Add(_lblMonitor, 1, 0);
        tabla.Controls.Add(derecha, 2, 0);
        return tabla;
    }

    private static Button NuevaAccion(string texto, int ancho = 170) => new()
    {
        Text = texto,
        AutoSize = false,
        Width = ancho,
        Height = 38,
        Margin = new Padding(8, 0, 0, 0),
        Font = Estilos.Base(),
    };
}
