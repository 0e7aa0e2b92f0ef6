/*
 * Builds a modal dialog that asks the operator to confirm a batch of cancellations before they are
 * sent. It shows the environment, the issuer RFC, a read-only grid of the exact targets and a
 * summary line. The confirm button closes the dialog with OK and the cancel button closes it with
 * Cancel, through their DialogResult values. The list passed to the constructor is kept as-is in
 * Objetivos, so the caller reads the same targets that the grid displayed.
 */
namespace Cfdi.Supervisor.Forms;

using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;

/// <summary>Objetivo de cancelación masiva: los datos exactos que el supervisor confirma antes de operar.</summary>
internal sealed record ObjetivoCancelacion(TipoComprobante Tipo, int Folio, string Serie, string Receptor, string Uuid);

/// <summary>
/// Confirmación explícita antes de ENVIAR una tanda de cancelaciones al PAC. Muestra el ambiente
/// (producción en rojo), el emisor y la lista exacta a cancelar; el operador tiene que confirmar
/// conscientemente.
/// </summary>
internal sealed class ConfirmarCancelacionDialog : Form
{
    /// <param name="esProduccion">Ambiente al que se enviará; produce color de advertencia.</param>
    /// <param name="rfcEmisor">RFC del emisor.</param>
    /// <param name="verbo">Verbo del título y del botón de confirmación.</param>
    /// <param name="motivo">Motivo SAT aplicado a la tanda.</param>
    /// <param name="objetivos">Comprobantes exactos a enviar.</param>
    public ConfirmarCancelacionDialog(
        bool esProduccion,
        string rfcEmisor,
        string verbo,
        string motivo,
        IReadOnlyList<ObjetivoCancelacion> objetivos)
    {
        // The grid below is filled from this same list, so the rows shown correspond one to one,
        // in order, with what Objetivos returns.
        Objetivos = objetivos;
        Text = "Confirmar " + verbo;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Estilos.Fondo;
        ClientSize = new Size(640, 420);
        Font = Estilos.Base();

        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        // The four rows are header, grid, summary and buttons. Only the grid row is percent-sized
        // at 100, so it takes all height left after the three auto-sized rows.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Production gets a red pill and any other environment gets amber, so the target
        // environment is visible before the list is read.
        Label ambiente = Estilos.Pill(
            esProduccion ? "AMBIENTE: PRODUCCIÓN" : "AMBIENTE: PRUEBAS",
            esProduccion ? Estilos.TipoPill.Rojo : Estilos.TipoPill.Ambar);
        Label emisor = new Label
        {
            Text = "Emisor: " + rfcEmisor,
            ForeColor = Estilos.TextoFuerte,
            Font = Estilos.Negrita(),
            AutoSize = true,
            Margin = new Padding(12, 4, 0, 0),
        };
        FlowLayoutPanel cabecera = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Estilos.Fondo,
            Margin = new Padding(0, 0, 0, 12),
        };
        cabecera.Controls.Add(ambiente);
        cabecera.Controls.Add(emisor);

        // Read-only, with no add or delete rows, so the operator can only inspect the batch here
        // and cannot alter it.
        DataGridView tabla = new DataGridView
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
        // Fill weights are relative (60:80:160:220 of 520), so the UUID column gets about 42% of
        // the grid width and Tipo about 12%.
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tipo", FillWeight = 60 });
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Serie-Folio", FillWeight = 80 });
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Receptor", FillWeight = 160 });
        tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Folio fiscal (UUID)", FillWeight = 220 });
        // One row per target, in list order. An empty list leaves the grid without rows, and the
        // summary then reads 0 comprobante(s).
        foreach (ObjetivoCancelacion o in objetivos)
        {
            tabla.Rows.Add(GridCfdis.EtiquetaTipo(o.Tipo), GridCfdis.FolioConFiscal(o.Serie, o.Folio), o.Receptor, o.Uuid);
        }

        // The N0 format adds group separators according to the current culture, so 1234 targets
        // may show as "1,234".
        Label resumen = new Label
        {
            Text =
                $"{objetivos.Count:N0} comprobante(s) · motivo SAT {motivo}. "
                + "Esta acción envía la cancelación al PAC (idempotente si el SAT ya la asentó).",
            ForeColor = Estilos.Tenue,
            Font = Estilos.Negrita(),
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 8),
        };

        // Because DialogResult is OK, a click closes the modal dialog with OK without any handler.
        // In production the label gains a suffix, so a verbo of "Cancelar" becomes "Cancelar en
        // PRODUCCIÓN".
        BtnConfirmar = new Button { Text = esProduccion ? verbo + " en PRODUCCIÓN" : verbo, Width = 230, Height = 34, DialogResult = DialogResult.OK };
        Button btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        if (esProduccion)
        {
            Estilos.Peligro(BtnConfirmar);
        }
        else
        {
            Estilos.Primaria(BtnConfirmar);
        }

        Estilos.Secundaria(btnCancelar);
        // With right-to-left flow, the first control added (confirm) sits at the right edge and
        // cancel sits to its left.
        FlowLayoutPanel botones = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
        };
        botones.Controls.Add(BtnConfirmar);
        botones.Controls.Add(btnCancelar);

        layout.Controls.Add(cabecera, 0, 0);
        layout.Controls.Add(tabla, 0, 1);
        layout.Controls.Add(resumen, 0, 2);
        layout.Controls.Add(botones, 0, 3);
        Controls.Add(layout);

        // Enter triggers the confirm button and Escape triggers the cancel button, each returning
        // its DialogResult.
        AcceptButton = BtnConfirmar;
        CancelButton = btnCancelar;
    }

    /// <summary>Objetivos confirmados; el llamador despacha exactamente estos.</summary>
    internal IReadOnlyList<ObjetivoCancelacion> Objetivos { get; }

    /// <summary>
    /// Exposed so the constructed confirm button can be reached from outside the dialog.
    /// </summary>
    internal Button BtnConfirmar { get; }
}
