using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;

namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Grid de comprobantes con la paleta cromática de <see cref="Estilos"/>: fila entera pintada según
/// el estado fiscal y pildoras de color en Tipo y Estado.
/// </summary>
internal sealed class GridCfdis : UserControl
{
    private readonly DataGridView _grid;

    // Índice fijo de columnas.
    internal const int IndiceColumnaEmisor = 0;
    internal const int IndiceColumnaTipo = 1;
    internal const int IndiceColumnaEstado = 8;
    internal const int IndiceColumnaSat = 9;

    /// <summary>
    /// Tope de filas pintadas para mantener la UI responsiva ante cargas grandes. El total real se
    /// reporta a través de <see cref="TotalUltimaCarga"/> y <see cref="UltimaCargaRecortada"/>.
    /// </summary>
    internal const int LimiteFilas = 1500;

    public GridCfdis()
    {
        Dock = DockStyle.Fill;
        BackColor = Estilos.Superficie;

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
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ScrollBars = ScrollBars.Vertical,
            EnableHeadersVisualStyles = false,
            Font = Estilos.Base(),
        };

        _grid.ColumnHeadersDefaultCellStyle.BackColor = Estilos.AcentoSuave;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Estilos.TextoFuerte;
        _grid.ColumnHeadersDefaultCellStyle.Font = Estilos.Negrita();
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = 34;
        _grid.GridColor = Estilos.Borde;
        _grid.RowTemplate.Height = 28;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Estilos.Fondo;

        // La PRIMERA columna es oculta (indice 0) y reservada al emisor: solo visible en el agregado
        // multi-empresa. Asi el resto de columnas permanece en su posicion fija y los indices de
        // tipo/estado del pintado no cambian.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Emisor", Width = 150, Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo", Width = 80 });
        // Folio alineado a la derecha.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Folio", Width = 85, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fiscal", Width = 105 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fecha", Width = 95 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Receptor", Width = 230 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "RFC", Width = 125 });
        // Total alineado a la derecha.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", Width = 130, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estado", Width = 100 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SAT", Width = 110 });

        _grid.CellDoubleClick += (_, e) =>
        {
            // RowIndex is -1 when the header is double-clicked. Rows without a CfdiResumenDto in
            // their Tag are also ignored.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].Tag is not CfdiResumenDto dto)
            {
                return;
            }
            // A subscriber to FilaActivada takes the place of the built-in detail dialog. It
            // receives only EventArgs.Empty, so it has to read the row from FilaSeleccionada.
            if (FilaActivada is not null)
            {
                FilaActivada(this, EventArgs.Empty);
                return;
            }
            MostrarDetalle(dto);
        };

        _grid.SelectionChanged += (_, _) => SeleccionCambiada?.Invoke(this, EventArgs.Empty);

        Controls.Add(_grid);
    }

    public event EventHandler? SeleccionCambiada;

    /// <summary>Doble clic sobre una fila (si no, se abre el detalle por defecto).</summary>
    public event EventHandler? FilaActivada;

    /// <summary>Grid subyacente, expuesta para cablear menús contextuales externos.</summary>
    public DataGridView Grid => _grid;

    /// <summary>Fila seleccionada en el grid, o <c>null</c> si no hay selección.</summary>
    public CfdiResumenDto? FilaSeleccionada =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as CfdiResumenDto : null;

    /// <summary>Todas las filas seleccionadas (multi-selección con Ctrl/Shift).</summary>
    public IReadOnlyList<CfdiResumenDto> FilasSeleccionadas =>
        _grid.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => r.Tag as CfdiResumenDto)
            .OfType<CfdiResumenDto>()
            .ToList();

    /// <summary>Filas actualmente acopiadas en el grid (post-recorte). Útil para callbacks que iteran el resultado.</summary>
    public IReadOnlyList<CfdiResumenDto> Filas =>
        _grid.Rows.Cast<DataGridViewRow>()
            .Select(r => r.Tag as CfdiResumenDto)
            .OfType<CfdiResumenDto>()
            .ToList();

    /// <summary>
    /// Total de comprobantes pasados a <see cref="CargarDatos"/>/<see cref="CargarDatosAgregado"/> en la
    /// última llamada. Si excede <see cref="LimiteFilas"/>, el grid sólo pinta los primeros.
    /// </summary>
    public int TotalUltimaCarga { get; private set; }

    /// <summary>Indica si la última carga se recortó al tope <see cref="LimiteFilas"/>.</summary>
    public bool UltimaCargaRecortada => TotalUltimaCarga > LimiteFilas;

    public void CargarDatos(IReadOnlyList<CfdiResumenDto>? filas)
    {
        // Single-company loads pass an empty emisor for every row, and column 0 is hidden so that
        // blank column does not show.
        MostrarColumnaEmisor(false);
        // A null list is treated like an empty one: the grid is cleared and TotalUltimaCarga
        // becomes 0.
        Repintar(filas is null ? Array.Empty<(CfdiResumenDto, string)>() : filas.Select(d => (d, string.Empty)).ToList());
    }

    /// <summary>
    /// Pinta comprobantes de varios emisores, cada uno etiquetado con su empresa (columna «Emisor»).
    /// </summary>
    public void CargarDatosAgregado(IReadOnlyList<(CfdiResumenDto Dto, string Emisor)>? filas)
    {
        MostrarColumnaEmisor(true);
        Repintar(filas ?? Array.Empty<(CfdiResumenDto, string)>());
    }

    // Acopia hasta LimiteFilas filas pintadas para dejar la UI responsiva y reporta el total real
    // por TotalUltimaCarga.
    private void Repintar(IReadOnlyList<(CfdiResumenDto Dto, string Emisor)> filas)
    {
        // The count is recorded before the cap and before the empty-list return, so
        // UltimaCargaRecortada always describes the latest call, including an empty one.
        TotalUltimaCarga = filas.Count;
        _grid.SuspendLayout();
        try
        {
            // Clearing the rows also drops every SAT mark, because those marks live on the row
            // cells and are not kept anywhere else.
            _grid.Rows.Clear();
            if (filas.Count == 0)
            {
                return;
            }

            // When the cap applies, only the first LimiteFilas entries in the caller's order are
            // shown. For 4,000 inputs, rows 0 to 1499 are shown, TotalUltimaCarga is 4000 and
            // UltimaCargaRecortada is true.
            IReadOnlyList<(CfdiResumenDto Dto, string Emisor)> aMostrar = filas.Count > LimiteFilas
                ? filas.Take(LimiteFilas).ToList()
                : filas;

            // The rows are built into an array and added with one AddRange rather than one Add per
            // row, inside the SuspendLayout/ResumeLayout pair.
            var nuevasFilas = new DataGridViewRow[aMostrar.Count];
            for (var i = 0; i < aMostrar.Count; i++)
            {
                nuevasFilas[i] = ConstruirFila(aMostrar[i].Dto, aMostrar[i].Emisor);
            }

            _grid.Rows.AddRange(nuevasFilas);
        }
        finally
        {
            _grid.ResumeLayout();
        }
    }

    // La columna 0 (Emisor) se reserva para el agregado: oculta en las vistas de una sola empresa para no
    // mostrar un campo vacio, y visible en los paneles consolidados.
    private void MostrarColumnaEmisor(bool visible) => _grid.Columns[IndiceColumnaEmisor].Visible = visible;

    private DataGridViewRow ConstruirFila(CfdiResumenDto d, string emisor)
    {
        // Each row is cloned from RowTemplate so it takes the 28-pixel height set in the
        // constructor. CreateCells takes values in column order, so the ten arguments must match
        // the ten columns added there, with the Emisor value first.
        var fila = (DataGridViewRow)_grid.RowTemplate.Clone();
        fila.CreateCells(
            _grid,
            emisor,
            EtiquetaTipo(d.Tipo),
            FormatearFolio(d.Folio),
            d.Serie?.Trim() ?? string.Empty,
            FormatearFecha(d.Fecha),
            ProperNombre(d.Receptor),
            d.RfcReceptor,
            FormatearTotal(d.Total, d.Moneda),
            EtiquetaEstado(d.Estado),
            string.Empty);

        fila.Tag = d;

        // The row's base colours come from the fiscal state, and alternate rows lose their shading
        // because this per-row BackColor takes precedence. The selection colours stay fixed so a
        // selected row looks the same whatever its state.
        var (primario, fondo) = Estilos.ColoresEstado(PillDeEstado(d.Estado));
        fila.DefaultCellStyle.BackColor = fondo;
        fila.DefaultCellStyle.ForeColor = primario;
        fila.DefaultCellStyle.SelectionBackColor = Estilos.AcentoSuave;
        fila.DefaultCellStyle.SelectionForeColor = Estilos.TextoFuerte;

        // Pinta la celda del tipo con su pill propio para diferenciar Factura / Pago / Traslado.
        var (tipoFg, tipoBg) = ColoresTipo(d.Tipo);
        var celdaTipo = fila.Cells[IndiceColumnaTipo];
        celdaTipo.Style.ForeColor = tipoFg;
        celdaTipo.Style.BackColor = tipoBg;
        // SelectionForeColor is kept equal to the pill colour so the Tipo and Estado text keeps
        // its colour when the row is selected. SelectionBackColor is not set here, so it comes
        // from the row style.
        celdaTipo.Style.SelectionForeColor = tipoFg;
        celdaTipo.Style.Font = Estilos.Negrita();

        var celdaEstado = fila.Cells[IndiceColumnaEstado];
        celdaEstado.Style.ForeColor = primario;
        celdaEstado.Style.SelectionForeColor = primario;
        celdaEstado.Style.Font = Estilos.Negrita();

        return fila;
    }

    // Color de pill por tipo de comprobante.
    private static (Color Fg, Color Bg) ColoresTipo(Cfdi.Core.Modelo.TipoComprobante tipo) => tipo switch
    {
        Cfdi.Core.Modelo.TipoComprobante.Factura => (Estilos.TipoFacturaFg, Estilos.TipoFacturaBg),
        Cfdi.Core.Modelo.TipoComprobante.Pago => (Estilos.TipoPagoFg, Estilos.TipoPagoBg),
        Cfdi.Core.Modelo.TipoComprobante.Traslado => (Estilos.TipoTrasladoFg, Estilos.TipoTrasladoBg),
        Cfdi.Core.Modelo.TipoComprobante.Documento => (Estilos.TipoDocumentoFg, Estilos.TipoDocumentoBg),
        _ => (Estilos.TextoFuerte, Estilos.Superficie),
    };

    /// <summary>Marca en la fila correspondiente la <see cref="ClasificacionCancelacion"/> (columna «SAT»).</summary>
    public void MarcarClasificacion(Cfdi.Core.Modelo.TipoComprobante tipo, int folio, ClasificacionCancelacion clasificacion)
        => MarcarSat(tipo, folio, TextoClasificacion(clasificacion), PillDeClasificacion(clasificacion), clasificacion);

    /// <summary>
    /// Fija en la fila correspondiente el texto y la pill de la columna «SAT» con un color libre. La etiqueta
    /// queda guardada en la celda para consultarla sin releer el texto.
    /// </summary>
    public void MarcarSat(Cfdi.Core.Modelo.TipoComprobante tipo, int folio, string texto, Estilos.TipoPill pill, object? etiqueta = null)
    {
        foreach (DataGridViewRow fila in _grid.Rows)
        {
            // Rows are matched on tipo plus folio, and only the first match is marked. Two rows
            // with the same pair would leave the second one unmarked, and no row matching leaves
            // the grid as it is.
            if (fila.Tag is Cfdi.Core.Modelo.CfdiResumenDto d && d.Tipo == tipo && d.Folio == folio)
            {
                var celda = fila.Cells[IndiceColumnaSat];
                celda.Value = texto;
                celda.Tag = etiqueta;
                var (fg, bg) = Estilos.ColoresEstado(pill);
                celda.Style.ForeColor = fg;
                celda.Style.BackColor = bg;
                break;
            }
        }
    }

    public void LimpiarClasificaciones()
    {
        foreach (DataGridViewRow fila in _grid.Rows)
        {
            var celda = fila.Cells[IndiceColumnaSat];
            celda.Value = string.Empty;
            celda.Tag = null;
            // Replacing the style object removes the pill colours that MarcarSat set, so the cell
            // falls back to the row's state colours.
            celda.Style = new DataGridViewCellStyle();
        }
    }

    /// <summary>La clasificación pintada para un comprobante identificado por su origen (tipo + folio), o <c>null</c> si aún no tiene.</summary>
    public Cfdi.Core.Servicios.ClasificacionCancelacion? ClasificacionDe(Cfdi.Core.Modelo.TipoComprobante tipo, int folio)
    {
        foreach (DataGridViewRow fila in _grid.Rows)
        {
            if (fila.Tag is Cfdi.Core.Modelo.CfdiResumenDto d && d.Tipo == tipo && d.Folio == folio)
            {
                // The Tag holds whatever etiqueta MarcarSat received, so a cell set by MarcarSat
                // with some other object, or with none, reads back as null here, the same as a row
                // that was never classified.
                return fila.Cells[IndiceColumnaSat].Tag as Cfdi.Core.Servicios.ClasificacionCancelacion?;
            }
        }
        return null;
    }

    // Texto y color de cada clasificación de cancelación.
    internal static string TextoClasificacion(ClasificacionCancelacion clasificacion) => clasificacion switch
    {
        ClasificacionCancelacion.Conforme => "Conforme",
        ClasificacionCancelacion.AcuseFaltante => "Acuse faltante",
        ClasificacionCancelacion.ExposicionLegal => "⚠ Vigente en SAT",
        ClasificacionCancelacion.EnProceso => "En proceso",
        ClasificacionCancelacion.NoEncontrado => "No encontrado",
        _ => clasificacion.ToString(),
    };

    /// <summary>
    /// Any value not listed, including NoEncontrado, falls back to the neutral pill.
    /// </summary>
    internal static Estilos.TipoPill PillDeClasificacion(ClasificacionCancelacion clasificacion) => clasificacion switch
    {
        ClasificacionCancelacion.Conforme => Estilos.TipoPill.Ok,
        ClasificacionCancelacion.AcuseFaltante => Estilos.TipoPill.Aviso,
        ClasificacionCancelacion.ExposicionLegal => Estilos.TipoPill.Error,
        ClasificacionCancelacion.EnProceso => Estilos.TipoPill.Info,
        _ => Estilos.TipoPill.Neutro,
    };

    internal static Estilos.TipoPill PillDeEstado(EstadoFiscalCfdi estado) => estado switch
    {
        EstadoFiscalCfdi.Vigente => Estilos.TipoPill.Ok,
        EstadoFiscalCfdi.Cancelado => Estilos.TipoPill.Neutro,
        _ => Estilos.TipoPill.Aviso,
    };

    // CFDI guarda el nombre del receptor todo en mayúsculas. Se normaliza a Title Case es-MX.
    internal static string ProperNombre(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return string.Empty;
        }

        // Minúsculas es-MX -> ToTitleCase es-MX: capitaliza inicio de palabra manteniendo acentos.
        return CulturaMx.TextInfo.ToTitleCase(nombre.Trim().ToLower(CulturaMx));
    }

    // Folio interno del comprobante: sin decimales y con separador de miles (es-MX).
    internal static string FormatearFolio(int folio) => folio.ToString("N0", CulturaMx);

    // Total con separador de miles y dos decimales (es-MX), seguido de la moneda si está capturada.
    internal static string FormatearTotal(decimal total, string? moneda)
    {
        // For example, 1234.5 with moneda "MXN" becomes "1,234.50 MXN". If moneda is null or
        // blank, the text is just "1,234.50".
        var texto = total.ToString("N2", CulturaMx);
        return string.IsNullOrWhiteSpace(moneda) ? texto : $"{texto} {moneda.Trim()}";
    }

    /// <summary>
    /// Folio interno formateado seguido del fiscal (p. ej. «A 1234»); sólo el interno si no hay fiscal.
    /// </summary>
    internal static string FolioConFiscal(string? fiscal, int folio)
    {
        // For example, folio 1234 with fiscal "A" gives "1,234 · A".
        var correlativo = FormatearFolio(folio);
        return string.IsNullOrWhiteSpace(fiscal) ? correlativo : $"{correlativo} · {fiscal.Trim()}";
    }

    internal static string FormatearFecha(DateTime fecha)
    {
        // Fecha corta en español (DD mmm YYYY).
        return $"{fecha.Day:00} {Meses[fecha.Month - 1]} {fecha.Year:0000}";
    }

    internal static string EtiquetaTipo(Cfdi.Core.Modelo.TipoComprobante tipo) => tipo switch
    {
        Cfdi.Core.Modelo.TipoComprobante.Factura => "Factura",
        Cfdi.Core.Modelo.TipoComprobante.Pago => "Pago",
        Cfdi.Core.Modelo.TipoComprobante.Traslado => "Traslado",
        Cfdi.Core.Modelo.TipoComprobante.Documento => "Documento",
        _ => tipo.ToString(),
    };

    internal static string EtiquetaEstado(EstadoFiscalCfdi estado) => estado switch
    {
        EstadoFiscalCfdi.SinTimbrar => "Sin timbrar",
        EstadoFiscalCfdi.Vigente => "Vigente",
        EstadoFiscalCfdi.Cancelado => "Cancelado",
        _ => estado.ToString(),
    };

    private static readonly string[] Meses = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    // Cultura fija es-MX para el formateo del grid; evita depender del CurrentCulture del operador.
    private static readonly System.Globalization.CultureInfo CulturaMx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    private void MostrarDetalle(CfdiResumenDto d)
    {
        // The dialog is disposed when this method returns. ShowDialog is modal, so the grid is
        // blocked until the dialog is closed.
        using var ventana = new Form
        {
            Text = $"{EtiquetaTipo(d.Tipo)} · Folio {d.Folio.ToString("N0", CulturaMx)}",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Estilos.Fondo,
            ClientSize = new Size(520, 320),
            Font = Estilos.Base(),
        };

        var filas = new (string Etiqueta, string Valor)[]
        {
            ("Tipo", EtiquetaTipo(d.Tipo)),
            ("Folio (interno)", d.Folio.ToString("N0", CulturaMx)),
            ("Fiscal", string.IsNullOrWhiteSpace(d.Serie) ? "(sin folio fiscal)" : d.Serie.Trim()),
            ("Fecha", FormatearFecha(d.Fecha)),
            ("Receptor", ProperNombre(d.Receptor)),
            ("RFC receptor", d.RfcReceptor),
            ("Total", $"{d.Total.ToString("N2", CulturaMx)} {d.Moneda}"),
            ("Folio fiscal (UUID)", d.Uuid ?? "(sin timbrar)"),
            ("Estado", EtiquetaEstado(d.Estado)),
        };

        var tabla = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = filas.Length,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        // The label column has a fixed width of 160 and the value column takes all of the
        // remaining width.
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        for (var i = 0; i < filas.Length; i++)
        {
            var (etiqueta, valor) = filas[i];

            tabla.Controls.Add(new Label
            {
                Text = etiqueta,
                ForeColor = Estilos.Tenue,
                Font = Estilos.Negrita(),
                AutoSize = true,
                Margin = new Padding(0, 8, 12, 4),
            }, 0, i);

            tabla.Controls.Add(new Label
            {
                Text = valor,
                ForeColor = Estilos.TextoFuerte,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
            }, 1, i);
        }

        ventana.Controls.Add(tabla);
        ventana.ShowDialog(this);
    }
}
