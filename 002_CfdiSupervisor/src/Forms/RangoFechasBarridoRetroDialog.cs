/*
 * Asks for an emission-date range before a long retro sweep. The range is treated as end-exclusive
 * on input and output but shown inclusive on screen. The constructor subtracts one day from the
 * incoming end to fill the "Hasta (inclusive)" picker, and the Hasta property adds that day back.
 * Both bounds are reduced to whole dates. The accept button closes the dialog with OK and the
 * cancel button closes it with Cancel.
 */
namespace Cfdi.Supervisor.Forms;

using Cfdi.Admin.Forms;

/// <summary>Rango de fechas de emisión para el barrido EXHAUSTIVO de retroactivo.</summary>
internal sealed class RangoFechasBarridoRetroDialog : Form
{
    private readonly DateTimePicker _desde;
    private readonly DateTimePicker _hasta;

    public RangoFechasBarridoRetroDialog(DateTime desdeInicial, DateTime hastaInicial)
    {
        Text = "Barrido retro";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Estilos.Fondo;
        ClientSize = new Size(460, 280);
        Font = Estilos.Base();

        // A maximum width of 420 with a height of 0 lets the warning wrap onto as many lines as
        // needed, within the 428 pixels left by the 16-pixel padding.
        Label leyenda = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 12) };
        Estilos.EstadoAviso(
            leyenda,
            "Operación larga: consulta al SAT una vez por cada comprobante que el ERP ya da por cancelado "
            + "dentro del rango. Con un rango amplio puede tardar varios minutos.");

        // For example, a desdeInicial on day 1 and a hastaInicial on day 15 make the picker show
        // day 14, and Hasta then returns day 15 at midnight. If the end is not after the start,
        // the picker shows the start date, which gives a one-day range.
        DateTime hastaDefecto = hastaInicial <= desdeInicial ? desdeInicial : hastaInicial.AddDays(-1);
        _desde = NuevoPicker(desdeInicial);
        _hasta = NuevoPicker(hastaDefecto);

        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        // Six auto-sized rows: warning, two label and picker pairs, and the buttons.
        for (int i = 0; i < 6; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        layout.Controls.Add(leyenda, 0, 0);
        layout.Controls.Add(EtiquetaCampo("Desde"), 0, 1);
        layout.Controls.Add(_desde, 0, 2);
        layout.Controls.Add(EtiquetaCampo("Hasta (inclusive)"), 0, 3);
        layout.Controls.Add(_hasta, 0, 4);

        // DialogResult OK closes the dialog with OK on click without a handler, and AcceptButton
        // below maps Enter to it.
        BtnAceptar = new Button { Text = "Auditar contra el SAT", Width = 200, Height = 34, DialogResult = DialogResult.OK };
        Estilos.Primaria(BtnAceptar);
        Button btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        Estilos.Secundaria(btnCancelar);
        FlowLayoutPanel botones = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 12, 0, 0),
        };
        botones.Controls.Add(BtnAceptar);
        botones.Controls.Add(btnCancelar);
        layout.Controls.Add(botones, 0, 5);

        Controls.Add(layout);
        AcceptButton = BtnAceptar;
        CancelButton = btnCancelar;
    }

    /// <summary>Inicio del rango (incluido).</summary>
    internal DateTime Desde => _desde.Value.Date;

    /// <summary>Exclusivo: un día después de la fecha "Hasta" (límite amigable para el operador).</summary>
    internal DateTime Hasta => _hasta.Value.Date.AddDays(1);

    internal Button BtnAceptar { get; }

    /// <summary>
    /// Value takes only the date part, so any time of day in the initial values never appears in
    /// the pickers.
    /// </summary>
    private static DateTimePicker NuevoPicker(DateTime valor) => new DateTimePicker
    {
        Format = DateTimePickerFormat.Short,
        Width = 140,
        Value = valor.Date,
        Font = Estilos.Base(),
        Margin = new Padding(0, 0, 0, 12),
    };

    private static Label EtiquetaCampo(string texto) => new Label
    {
        Text = texto,
        ForeColor = Estilos.Tenue,
        Font = Estilos.Base(),
        AutoSize = true,
        Margin = new Padding(0, 8, 0, 4),
    };
}
