/*
 * Collects a numeric system user key and a mandatory written note for abandoning a follow-up. The
 * Abandonar button has no DialogResult of its own; its click handler sets OK only when the note
 * contains non-whitespace text. Otherwise the dialog stays open. Escape or the cancel button close
 * it with Cancel, and the Usuario and Nota properties read the controls' current values.
 */
namespace Cfdi.Supervisor.Forms;

using Cfdi.Admin.Forms;

/// <summary>Captura del usuario y nota ESCRITA al abandonar un seguimiento (obligatoria).</summary>
internal sealed class NotaAbandonoDialog : Form
{
    private readonly NumericUpDown _usuario;
    private readonly TextBox _nota;

    public NotaAbandonoDialog()
    {
        Text = "Abandonar seguimiento";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Estilos.Fondo;
        ClientSize = new Size(440, 270);
        Font = Estilos.Base();

        // The range is 1 to 9999999, starting at 1. The decimal Value therefore always fits the
        // int cast done by Usuario.
        _usuario = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 9999999,
            Value = 1,
            Width = 140,
            Font = Estilos.Base(),
        };
        // Multiline with a vertical scrollbar, so longer justifications stay inside the fixed
        // 90-pixel height.
        _nota = new TextBox
        {
            Multiline = true,
            Height = 90,
            Width = 400,
            ScrollBars = ScrollBars.Vertical,
            Font = Estilos.Base(),
        };
        Estilos.Campo(_nota);

        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16),
            BackColor = Estilos.Fondo,
        };
        // Five auto-sized rows: user label, user field, note label, note box and buttons.
        for (int i = 0; i < 5; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        layout.Controls.Add(EtiquetaCampo("Usuario del sistema (clave numérica)"), 0, 0);
        layout.Controls.Add(_usuario, 0, 1);
        layout.Controls.Add(EtiquetaCampo("Nota (obligatoria: justifique por qué se abandona el seguimiento)"), 0, 2);
        layout.Controls.Add(_nota, 0, 3);

        // No DialogResult here, so a click does not close the form by itself; the handler below
        // decides.
        BtnAceptar = new Button { Text = "Abandonar", Width = 130, Height = 34 };
        Estilos.Peligro(BtnAceptar);
        Button btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        Estilos.Secundaria(btnCancelar);
        BtnAceptar.Click += (_, _) =>
        {
            // A blank or whitespace-only note returns silently and leaves the dialog open, with no
            // message shown.
            if (string.IsNullOrWhiteSpace(_nota.Text))
            {
                return;
            }

            // Setting DialogResult on a modal form closes it with that result.
            DialogResult = DialogResult.OK;
        };
        FlowLayoutPanel botones = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 12, 0, 0),
        };
        botones.Controls.Add(BtnAceptar);
        botones.Controls.Add(btnCancelar);
        layout.Controls.Add(botones, 0, 4);

        Controls.Add(layout);
        // Only CancelButton is set and no AcceptButton, so Escape cancels but Enter never
        // confirms.
        CancelButton = btnCancelar;
    }

    /// <summary>Usuario numérico del sistema que abandona el seguimiento.</summary>
    internal int Usuario => (int)_usuario.Value;

    /// <summary>Nota escrita de abandono (obligatoria, ya recortada).</summary>
    internal string Nota => _nota.Text.Trim();

    /// <summary>
    /// Exposed so the abandon button can be reached from outside the dialog.
    /// </summary>
    internal Button BtnAceptar { get; }

    private static Label EtiquetaCampo(string texto) => new Label
    {
        Text = texto,
        ForeColor = Estilos.Tenue,
        Font = Estilos.Base(),
        AutoSize = true,
        Margin = new Padding(0, 8, 0, 4),
    };
}
