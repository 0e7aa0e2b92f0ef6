/*
 * Modal confirmation shown before a batch of comprobantes is stamped. The top row holds an
 * environment pill and the emitter's RFC, a read-only grid lists one row per target, and a summary
 * line gives the count. The esProduccion flag switches the pill to red, the confirm text to
 * "Timbrar en PRODUCCIÓN" and the button to the danger style. In tests it uses amber and the
 * primary style instead. The caller learns the user's choice from the dialog result, OK or Cancel,
 * and BtnConfirmar is exposed for direct access.
 */
namespace Cfdi.Supervisor.Forms;

using Cfdi.Admin.Forms;
using Cfdi.Supervisor.Servicios;

/// <summary>
/// Confirmación explícita antes de ENVIAR una tanda de timbrados al PAC: el ambiente (producción en
/// rojo), el emisor y la lista exacta a timbrar.
/// </summary>
internal sealed class ConfirmarTimbradoDialog : Form
{
    /// <param name="esProduccion">Ambiente al que se enviará; produce color de advertencia.</param>
    /// <param name="rfcEmisor">RFC del emisor.</param>
    /// <param name="objetivos">Comprobantes exactos a timbrar.</param>
    public ConfirmarTimbradoDialog(bool esProduccion, string rfcEmisor, IReadOnlyList<ObjetivoTimbrado> objetivos)
    {
        Text = "Confirmar timbrado";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Estilos.Fondo;
        ClientSize = new Size(640, 420);
        Font = Estilos.Base();

        // The header, summary and buttons rows take their natural height, and the grid row takes
        // 100 percent of what remains of the fixed 420-pixel client height.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var cabecera = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Estilos.Fondo,
            Margin = new Padding(0, 0, 0, 12),
        };
        // Production is shown in red and tests in amber, so the environment is visible before
        // anything is sent.
        cabecera.Controls.Add(Estilos.Pill(
            esProduccion ? "AMBIENTE: PRODUCCIÓN" : "AMBIENTE: PRUEBAS",
            esProduccion ? Estilos.TipoPill.Rojo : Estilos.TipoPill.Ambar));
        // Concatenating a null RFC gives just "Emisor: ", because string concatenation treats null
        // as empty.
        cabecera.Controls.Add(new Label
        {
            Text = "Emisor: " + rfcEmisor,
            ForeColor = Estilos.TextoFuerte,
            Font = Estilos.Negrita(),
            AutoSize = true,
            Margin = new Padding(12, 4, 0, 0),
        });

        // Display only: read-only, with no added or deleted rows and whole-row selection. Rows are
        // filled with plain values rather than bound data.
        var tabla = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Estilos.Superficie,
            BorderStyle = BorderStyle.None,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EnableHeadersVisualStyles = false,
            Font = Estilos.Base(),
        };
        // Fill weights 60, 80, 180 and 100 add up to 420, so "Receptor" gets about 43% of the
        // width.
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo", FillWeight = 60 });
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Serie-Folio", FillWeight = 80 });
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Receptor", FillWeight = 180 });
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", FillWeight = 100 });
        // One row per target, in list order. The four values must follow the column order above.
        foreach (var o in objetivos)
        {
            tabla.Rows.Add(GridCfdis.EtiquetaTipo(o.Tipo), GridCfdis.FolioConFiscal(o.Serie, o.Folio), o.Receptor, GridCfdis.FormatearTotal(o.Total, o.Moneda));
        }

        // The count uses N0 in the current culture, so 1250 might show as "1,250".
        var resumen = new Label
        {
            Text = $"{objetivos.Count:N0} comprobante(s). Esta acción envía cada comprobante al PAC para timbrarlo.",
            ForeColor = Estilos.Tenue,
            Font = Estilos.Negrita(),
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 8),
        };

        // Wide enough for the longer production text. OK closes the dialog with that result.
        BtnConfirmar = new Button { Text = esProduccion ? "Timbrar en PRODUCCIÓN" : "Timbrar", Width = 230, Height = 34, DialogResult = DialogResult.OK };
        var btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        // The red danger style marks a production send as irreversible.
        if (esProduccion)
        {
            Estilos.Peligro(BtnConfirmar);
        }
        else
        {
            Estilos.Primaria(BtnConfirmar);
        }

        Estilos.Secundaria(btnCancelar);
        // Right-to-left flow puts the first control added, the confirm button, at the far right,
        // with "Cancelar" to its left.
        var botones = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        botones.Controls.Add(BtnConfirmar);
        botones.Controls.Add(btnCancelar);

        layout.Controls.Add(cabecera, 0, 0);
        layout.Controls.Add(tabla, 0, 1);
        layout.Controls.Add(resumen, 0, 2);
        layout.Controls.Add(botones, 0, 3);
        Controls.Add(layout);
        // Enter presses the confirm button and Esc presses "Cancelar".
        AcceptButton = BtnConfirmar;
        CancelButton = btnCancelar;
    }

    internal Button BtnConfirmar { get; }
}
