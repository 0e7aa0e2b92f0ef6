/*
 * Builds a read-only WinForms rendering of a comprobante from a ComprobanteVista. It shows a
 * header canvas with emisor and receptor cards and an optional verification QR, titled label grids
 * for the other sections, either a line-item grid or a paid-documents grid, and a right-aligned
 * totals table. Cargar is the entry point: each call disposes the previous header and totals
 * controls, clears both grids and resets the verification URL and QR flag before rebuilding. The
 * header cards are built before the section grids because Rejilla reads _qrDibujado to hide
 * "Código QR" rows once the QR is drawn. _urlVerificacion is shared: Cargar seeds it, Rejilla can
 * overwrite it, and both the QR picture and the link open it through AbrirVerificacion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cfdi.Admin.Forms;
using Cfdi.Supervisor.Servicios;

namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Representación impresa del comprobante: un rejilla de datos, en función de las etiquetas y
/// las secciones que entrega <see cref="ComprobanteVista"/>, igual para el emitido y el recibido.
/// </summary>
internal sealed class PanelDocumento : UserControl
{
    /// <summary>
    /// Holds the single header control built by ConstruirEncabezado; its children are disposed and
    /// replaced on every Cargar.
    /// </summary>
    private readonly Panel _lienzo = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Estilos.Superficie, Padding = new Padding(16, 12, 16, 12) };
    /// <summary>
    /// Line-item grid; the column order set in ConfigurarColumnas must match the argument order of
    /// Rows.Add in Cargar, so the two change together.
    /// </summary>
    private readonly DataGridView _conceptos = new()
    {
        Dock = DockStyle.Fill, BackgroundColor = Estilos.Superficie, BorderStyle = BorderStyle.None, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ReadOnly = true, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        ScrollBars = ScrollBars.Vertical, EnableHeadersVisualStyles = false, Font = Estilos.Base()
    };
    /// <summary>
    /// Paid-documents grid, hidden until a view carries at least one payment document; its columns
    /// match the Rows.Add arguments in Cargar one for one.
    /// </summary>
    private readonly DataGridView _docsPago = new()
    {
        Dock = DockStyle.Fill, BackgroundColor = Estilos.Superficie, BorderStyle = BorderStyle.None, AllowUserToAddRows = false,
        AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ReadOnly = true, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        ScrollBars = ScrollBars.Both, EnableHeadersVisualStyles = false, Font = Estilos.Base(), Visible = false
    };
    /// <summary>
    /// Label/value table rebuilt by ConstruirTotales; Cargar resets RowCount to 0 before each
    /// rebuild.
    /// </summary>
    private readonly TableLayoutPanel _totales = new() { Dock = DockStyle.Bottom, ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Estilos.Fondo, Padding = new Padding(12, 8, 12, 8) };
    /// <summary>
    /// Banner set by MostrarAviso; the 900-pixel maximum width with zero height lets the auto-sized
    /// label wrap long text and grow downward.
    /// </summary>
    private readonly Label _aviso = new() { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(900, 0), Font = Estilos.Base(), ForeColor = Estilos.Tenue, Padding = new Padding(8), Visible = false };
    /// <summary>
    /// One ToolTip shared by every QR picture; Liberar removes the picture's entry before disposing
    /// it.
    /// </summary>
    private readonly ToolTip _tip = new();

    /// <summary>URL de verificación del SAT; la comparten la tarjeta del QR grande y el enlace de respaldo.</summary>
    private string? _urlVerificacion;

    /// <summary>Si el encabezado del SAT ya incluye un QR, evita repetirlo en la rejilla de "Otros datos".</summary>
    private bool _qrDibujado;

    public PanelDocumento()
    {
        Dock = DockStyle.Fill;
        BackColor = Estilos.Superficie;
        ConfigurarColumnas();
        ConfigurarColumnasDocsPago();

        // Both grids fill the same panel; only one is visible at a time, so they overlay without
        // competing for space.
        var centro = new Panel { Dock = DockStyle.Fill, BackColor = Estilos.Superficie };
        centro.Controls.Add(_docsPago);
        centro.Controls.Add(_conceptos);

        // Only the line-item row is percent-sized, so the grids take whatever height the banner,
        // header and totals leave.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Estilos.Superficie };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // aviso
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // lienzo
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // partidas
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // totales
        layout.Controls.Add(_aviso, 0, 0);
        layout.Controls.Add(_lienzo, 0, 1);
        layout.Controls.Add(centro, 0, 2);
        layout.Controls.Add(_totales, 0, 3);

        _lienzo.Dock = DockStyle.Fill;
        _lienzo.AutoScroll = true;
        // Gives the header canvas a starting height; header content that overflows it scrolls.
        _lienzo.Height = 300;

        Controls.Add(layout);
    }

    private void ConfigurarColumnas()
    {
        // Same header, gridline and alternating-row styling as the paid-documents grid, so both
        // grids look identical when swapped.
        _conceptos.ColumnHeadersDefaultCellStyle.BackColor = Estilos.AcentoSuave;
        _conceptos.ColumnHeadersDefaultCellStyle.ForeColor = Estilos.TextoFuerte;
        _conceptos.ColumnHeadersDefaultCellStyle.Font = Estilos.Negrita();
        _conceptos.ColumnHeadersHeight = 32;
        _conceptos.GridColor = Estilos.Borde;
        _conceptos.RowTemplate.Height = 26;
        _conceptos.AlternatingRowsDefaultCellStyle.BackColor = Estilos.Fondo;

        // Numeric columns are right-aligned, and only Descripción stretches to take the leftover
        // width.
        ColumnaConcepto("Cant.", 70, der: true);
        ColumnaConcepto("Unidad", 75);
        ColumnaConcepto("Descripción", 260, fill: true);
        ColumnaConcepto("Clave SAT", 80);
        ColumnaConcepto("No. ident.", 95);
        ColumnaConcepto("V. unitario", 90, der: true);
        ColumnaConcepto("Desc.", 70, der: true);
        ColumnaConcepto("Importe", 95, der: true);
        ColumnaConcepto("Impuestos", 175);
    }

    /// <summary>
    /// Columnas del REP: sólo la columna <b>Factura (UUID)</b> se expande para llenar el ancho del
    /// panel; el resto conserva su anchura fija.
    /// </summary>
    private void ConfigurarColumnasDocsPago()
    {
        _docsPago.ColumnHeadersDefaultCellStyle.BackColor = Estilos.AcentoSuave;
        _docsPago.ColumnHeadersDefaultCellStyle.ForeColor = Estilos.TextoFuerte;
        _docsPago.ColumnHeadersDefaultCellStyle.Font = Estilos.Negrita();
        _docsPago.ColumnHeadersHeight = 32;
        _docsPago.GridColor = Estilos.Borde;
        _docsPago.RowTemplate.Height = 26;
        _docsPago.AlternatingRowsDefaultCellStyle.BackColor = Estilos.Fondo;

        ColumnaPago("Factura (UUID)", 300, fill: true);
        ColumnaPago("Serie", 60);
        ColumnaPago("Folio", 80);
        ColumnaPago("Parc.", 55, der: true);
        ColumnaPago("Moneda", 65);
        ColumnaPago("Saldo anterior", 105, der: true);
        ColumnaPago("Pagado", 105, der: true);
        ColumnaPago("Saldo insoluto", 105, der: true);
        ColumnaPago("Impuestos", 170);
    }

    /// <summary>Despliega la vista dada; <c>null</c> deja la representación en blanco con un aviso.</summary>
    /// <param name="urlQr">
    /// URL de verificación del SAT para el código QR; vacía o <c>null</c> si no se conoce.
    /// </param>
    public void Cargar(ComprobanteVista? vista, string? urlQr = null)
    {
        // Liberar runs before Clear because Clear only detaches controls, while Liberar disposes
        // them and the QR images they hold.
        Liberar(_lienzo.Controls);
        _lienzo.Controls.Clear();
        _conceptos.Rows.Clear();
        _docsPago.Rows.Clear();
        Liberar(_totales.Controls);
        _totales.Controls.Clear();
        _totales.RowCount = 0;
        // A blank or whitespace URL is stored as null, so the header draws no QR and
        // AbrirVerificacion does nothing.
        _urlVerificacion = string.IsNullOrWhiteSpace(urlQr) ? null : urlQr;
        // Reset so a QR drawn for the previous comprobante does not hide the "Código QR" row of
        // this one.
        _qrDibujado = false;

        // With no view, only the banner is shown: header, grids and totals stay empty, and the
        // grids keep their previous visibility.
        if (vista is null)
        {
            MostrarAviso("No hay nada que mostrar todavía: este comprobante no tiene XML timbrado y el ERP no puede reconstruirlo. Los datos operativos siguen en la pestaña ERP.");
            return;
        }

        // ERP preview data gets a not-yet-stamped notice; any other origin hides a banner left
        // from the previous load.
        if (vista.Origen == OrigenVista.VistaPreviaErp)
        {
            MostrarAviso("Vista previa: estos datos vienen del ERP. El comprobante AÚN NO se timbra, así que todavía no es un documento fiscal.");
        }
        else
        {
            _aviso.Visible = false;
        }

        _lienzo.Controls.Add(ConstruirEncabezado(vista));

        // Un REP no lleva partidas: sus conceptos se muestran en la rejilla de documentos pagados.
        var docsPago = vista.DocumentosPago ?? Array.Empty<DocumentoPagoVista>();
        bool esPago = docsPago.Count > 0;

        foreach (var d in docsPago)
        {
            _docsPago.Rows.Add(d.Uuid, d.Serie, d.Folio, d.Parcialidad, d.Moneda, d.SaldoAnterior, d.Pagado, d.SaldoInsoluto, d.Impuestos);
        }

        // Payment receipts show no line items, so concepts are skipped whenever at least one paid
        // document exists.
        if (!esPago)
        {
            foreach (var c in vista.Conceptos)
            {
                // The unit column falls back to ClaveUnidad when the Unidad text is blank.
                _conceptos.Rows.Add(c.Cantidad, string.IsNullOrWhiteSpace(c.Unidad) ? c.ClaveUnidad : c.Unidad,
                    c.Descripcion, c.ClaveProdServ, c.NoIdentificacion, c.ValorUnitario, c.Descuento, c.Importe, c.Impuestos);
            }
        }

        _docsPago.Visible = esPago;
        _conceptos.Visible = !esPago;

        ConstruirTotales(vista.Totales);
    }

    /// <summary>
    /// Disposes a control tree depth-first; the list is copied first because disposing a control
    /// removes it from its parent's collection during the loop.
    /// </summary>
    private void Liberar(Control.ControlCollection controles)
    {
        foreach (var c in controles.Cast<Control>().ToList())
        {
            Liberar(c.Controls);
            if (c is PictureBox pb)
            {
                // The image is detached before disposal so the PictureBox never paints a disposed
                // image.
                _tip.SetToolTip(pb, null);
                var img = pb.Image;
                pb.Image = null;
                img?.Dispose();
            }
            c.Dispose();
        }
    }

    private void MostrarAviso(string texto)
    {
        _aviso.Text = texto;
        _aviso.Visible = true;
    }

    private Control ConstruirEncabezado(ComprobanteVista vista)
    {
        var contenido = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Estilos.Superficie
        };

        // Only the first section titled exactly "Emisor" or "Receptor" is used; if just one
        // exists, the other card shows only its title.
        var emisor = vista.Secciones.FirstOrDefault(s => s.Titulo == "Emisor");
        var receptor = vista.Secciones.FirstOrDefault(s => s.Titulo == "Receptor");
        if (emisor is not null || receptor is not null)
        {
            // When GeneradorQr returns an image, a third auto-sized column holds it and
            // _qrDibujado is set, which later hides the QR rows in the section grids.
            var qrImg = GeneradorQr.Generar(_urlVerificacion, 3);
            var tarjetas = new TableLayoutPanel
            {
                ColumnCount = qrImg is null ? 2 : 3,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Estilos.Superficie,
                Margin = new Padding(0, 0, 0, 8)
            };
            // The two cards split the remaining width evenly at 50% each.
            tarjetas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tarjetas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tarjetas.Controls.Add(Tarjeta("Emisor", emisor?.Campos), 0, 0);
            tarjetas.Controls.Add(Tarjeta("Receptor", receptor?.Campos), 1, 0);
            if (qrImg is not null)
            {
                tarjetas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                tarjetas.Controls.Add(CuadroQr(qrImg), 2, 0);
                _qrDibujado = true;
            }
            contenido.Controls.Add(tarjetas);
        }

        // Every section titled Emisor or Receptor is skipped here, so a second section with either
        // title is not shown at all.
        foreach (var s in vista.Secciones.Where(s => s.Titulo is not ("Emisor" or "Receptor")))
        {
            contenido.Controls.Add(Rejilla(s.Titulo, s.Campos));
        }

        // Related CFDIs are numbered from one, for example three entries become "Relacionado 1" to
        // "Relacionado 3".
        if (vista.Relacionados.Count > 0)
        {
            contenido.Controls.Add(Rejilla("CFDI relacionados",
                vista.Relacionados.Select((r, i) => ($"Relacionado {i + 1}", r)).ToList()));
        }

        return contenido;
    }

    /// <summary>
    /// Cuadro del QR grande, junto a las tarjetas del emisor y del receptor, con el texto chico
    /// "Verificación SAT" debajo. El clic abre la verificación del SAT y el <see cref="_tip"/> lo explica.
    /// </summary>
    private Control CuadroQr(Image qr)
    {
        var cuadro = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Estilos.Superficie,
            Margin = new Padding(12, 0, 0, 0)
        };

        // The picture sizes itself to the generated image; the image is disposed by Liberar on the
        // next load.
        var imagen = new PictureBox
        {
            Image = qr,
            SizeMode = PictureBoxSizeMode.AutoSize,
            Cursor = Cursors.Hand,
            Margin = new Padding(0)
        };
        imagen.Click += (_, _) => AbrirVerificacion();
        _tip.SetToolTip(imagen, "Escanéelo con el teléfono, o haga clic para abrir la verificación del SAT.");
        cuadro.Controls.Add(imagen);

        cuadro.Controls.Add(new Label
        {
            Text = "Verificación SAT",
            AutoSize = true,
            ForeColor = Estilos.Tenue,
            Font = Estilos.Base(),
            Margin = new Padding(0, 4, 0, 0)
        });

        return cuadro;
    }

    private static Control Tarjeta(string titulo, IReadOnlyList<(string Etiqueta, string Valor)>? campos)
    {
        // Pairs with blank values are dropped, and the first remaining pair is rendered in bold.
        var pares = (campos ?? Array.Empty<(string, string)>()).Where(c => !string.IsNullOrWhiteSpace(c.Valor)).ToList();
        // One extra row holds the title, which spans both columns; the label column is fixed at
        // 150 pixels.
        var tabla = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = pares.Count + 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Estilos.Fondo,
            Padding = new Padding(12),
            Margin = new Padding(0, 0, 8, 0),
            Dock = DockStyle.Top
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var cabecera = new Label
        {
            Text = titulo.ToUpperInvariant(),
            Font = Estilos.Negrita(),
            ForeColor = Estilos.Primario,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8)
        };
        tabla.Controls.Add(cabecera, 0, 0);
        tabla.SetColumnSpan(cabecera, 2);

        for (int i = 0; i < pares.Count; i++)
        {
            tabla.Controls.Add(Etiqueta(pares[i].Etiqueta), 0, i + 1);
            tabla.Controls.Add(Valor(pares[i].Valor, negrita: i == 0), 1, i + 1);
        }
        return tabla;
    }

    private Control Rejilla(string titulo, IReadOnlyList<(string E, string V)> campos)
    {
        // Blank values are dropped, and rows whose label starts with "Código QR"
        // (case-insensitive) are also dropped when the header already shows the QR.
        var pares = campos.Where(c => !string.IsNullOrWhiteSpace(c.V))
            .Where(c => !_qrDibujado || !c.E.StartsWith("Código QR", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Estilos.Superficie,
            Margin = new Padding(0, 0, 0, 8)
        };

        panel.Controls.Add(new Label
        {
            Text = titulo.ToUpperInvariant(),
            Font = Estilos.Negrita(),
            ForeColor = Estilos.Primario,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });

        // Ceiling division for three pairs per row: seven pairs give (7 + 2) / 3 = 3 rows, and
        // zero pairs still get one row.
        int filas = (pares.Count + 3 - 1) / 3;
        var rejilla = new TableLayoutPanel
        {
            ColumnCount = 6,
            RowCount = Math.Max(filas, 1),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Estilos.Superficie
        };
        // Three label/value column pairs of 155 and 165 pixels, 960 pixels in all.
        for (int c = 0; c < 3; c++)
        {
            rejilla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            rejilla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        }

        for (int i = 0; i < pares.Count; i++)
        {
            // Pairs fill left to right, then down: pair index 4 lands in label column 2, value
            // column 3, row 1.
            int columna = (i % 3) * 2;
            int fila = i / 3;
            rejilla.Controls.Add(Etiqueta(pares[i].E), columna, fila);
            // This branch runs only when no QR was drawn. The row's value becomes the verification
            // URL, replacing the one from Cargar, and a link is shown instead of the raw text; if
            // several sections have such rows, the last one wins.
            if (pares[i].E.StartsWith("Código QR", StringComparison.OrdinalIgnoreCase))
            {
                _urlVerificacion = pares[i].V;
                rejilla.Controls.Add(EnlaceVerificacion(), columna + 1, fila);
            }
            else
            {
                rejilla.Controls.Add(Valor(pares[i].V), columna + 1, fila);
            }
        }

        panel.Controls.Add(rejilla);
        return panel;
    }

    /// <summary>
    /// Enlace que abre la URL de verificación del SAT en el navegador predeterminado; se usa en la
    /// rejilla cuando el QR no se dibujó en el encabezado.
    /// </summary>
    private Control EnlaceVerificacion()
    {
        var enlace = new LinkLabel
        {
            Text = "Verificar en el SAT",
            AutoSize = true,
            Font = Estilos.Base(),
            Margin = new Padding(0, 2, 0, 2)
        };
        enlace.LinkClicked += (_, _) => AbrirVerificacion();
        return enlace;
    }

    private void AbrirVerificacion()
    {
        // Does nothing when no URL is known.
        if (string.IsNullOrWhiteSpace(_urlVerificacion)) return;
        // Only absolute http or https URIs are launched; any other string is silently ignored.
        if (!Uri.TryCreate(_urlVerificacion, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
        try
        {
            // UseShellExecute is required for the URL to open in the default browser instead of
            // being run as a program file.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(FindForm(), "No se pudo abrir el navegador:" + Environment.NewLine + ex.Message,
                "Verificar en el SAT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ConstruirTotales(IReadOnlyList<(string Etiqueta, string Valor)> totales)
    {
        // Column styles are cleared because this runs on every load and would otherwise stack
        // duplicates.
        _totales.ColumnStyles.Clear();
        // The label column takes the spare width and both labels dock right, so each label sits
        // against its auto-sized value at the right edge.
        _totales.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _totales.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _totales.RowCount = totales.Count;

        for (int i = 0; i < totales.Count; i++)
        {
            var (etiqueta, valor) = totales[i];
            // The labels "Total" and "Monto total de los pagos", trimmed and case-insensitive, get
            // the title font and accent colours.
            bool destacar = etiqueta.Trim().Equals("Total", StringComparison.OrdinalIgnoreCase)
                         || etiqueta.Trim().Equals("Monto total de los pagos", StringComparison.OrdinalIgnoreCase);

            _totales.Controls.Add(new Label
            {
                Text = etiqueta, AutoSize = true, Dock = DockStyle.Right,
                ForeColor = destacar ? Estilos.TextoFuerte : Estilos.Tenue,
                Font = destacar ? Estilos.Titulo() : Estilos.Base(),
                Margin = new Padding(0, 1, 16, 1)
            }, 0, i);
            _totales.Controls.Add(new Label
            {
                Text = valor, AutoSize = true, Dock = DockStyle.Right,
                ForeColor = destacar ? Estilos.Primario : Estilos.TextoFuerte,
                Font = destacar ? Estilos.Titulo() : Estilos.Negrita(),
                Margin = new Padding(0, 1, 0, 1)
            }, 1, i);
        }
    }

    /// <summary>
    /// Shared factories for the muted field labels and the dark values used by the cards and the
    /// section grids.
    /// </summary>
    private static Label Etiqueta(string texto) => new()
    {
        Text = texto, AutoSize = true, ForeColor = Estilos.Tenue, Font = Estilos.Base(),
        Margin = new Padding(0, 2, 8, 2)
    };

    private static Label Valor(string texto, bool negrita = false) => new()
    {
        Text = texto, AutoSize = true, ForeColor = Estilos.TextoFuerte,
        Font = negrita ? Estilos.Negrita() : Estilos.Base(),
        Margin = new Padding(0, 2, 0, 2)
    };

    private void ColumnaConcepto(string t, int w, bool der = false, bool fill = false)
    {
        // In Fill mode the given width is only the starting value; the column then takes the
        // grid's leftover width.
        var c = new DataGridViewTextBoxColumn { HeaderText = t, Width = w };
        if (der) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _conceptos.Columns.Add(c);
    }

    private void ColumnaPago(string t, int w, bool der = false, bool fill = false)
    {
        var c = new DataGridViewTextBoxColumn { HeaderText = t, Width = w };
        if (der) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _docsPago.Columns.Add(c);
    }
}
