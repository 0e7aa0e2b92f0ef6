/*
 * Modal dialog that collects a numeric user key and a cancellation reason before a cancellation
 * goes ahead. The constructor fills the reason list, preselects a default chosen by the voucher
 * type, and lays out the fields and buttons. Both buttons close the dialog through their
 * DialogResult. The caller then reads Usuario and Motivo.
 */
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Forms;

/// <summary>Usuario y motivo c_MotivoCancelacion.</summary>
internal sealed class MotivoCancelacionDialog : Form
{
    /// <summary>
    /// Each entry begins with its two-digit code, and its position equals that code minus one. Both
    /// the default selection and Motivo depend on this order and prefix.
    /// </summary>
    private static readonly string[] Motivos =
    [
        "01 — Comprobante emitido con errores con relación",
        "02 — Comprobante emitido con errores sin relación",
        "03 — No se llevó a cabo la operación",
        "04 — Operación nominativa relacionada en factura global",
    ];

    private readonly NumericUpDown _usuario;
    private readonly ComboBox _motivo;

    public MotivoCancelacionDialog(TipoComprobante tipo)
    {
        Text = "Usuario y motivo de cancelación";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Estilos.Fondo;
        ClientSize = new Size(480, 190);
        Font = Estilos.Base();
        // The 1 to 9,999,999 range keeps the later cast to int in range.
        _usuario = new NumericUpDown { Minimum = 1, Maximum = 9_999_999, Value = 1, Width = 140, Font = Estilos.Base() };
        _motivo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, Font = Estilos.Base(), FlatStyle = FlatStyle.Flat };
        foreach (var motivo in Motivos) _motivo.Items.Add(motivo);
        var defecto = MotivoDefault(tipo);
        // The default code is turned into a list index. For example, Traslado gives "02", then 2 -
        // 1 = 1, which selects the second entry.
        _motivo.SelectedIndex = int.Parse(defecto, System.Globalization.CultureInfo.InvariantCulture) - 1;

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16), BackColor = Estilos.Fondo };
        for (var i = 0; i < 5; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(EtiquetaCampo("Usuario del sistema (clave numérica)"), 0, 0);
        panel.Controls.Add(_usuario, 0, 1);
        panel.Controls.Add(EtiquetaCampo("Motivo SAT (c_MotivoCancelacion)"), 0, 2);
        panel.Controls.Add(_motivo, 0, 3);

        // Showing the dialog modally makes a click return OK and close it.
        BtnAceptar = new Button { Text = "Continuar", Width = 130, Height = 34, DialogResult = DialogResult.OK };
        var botonCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        Estilos.Primaria(BtnAceptar);
        Estilos.Secundaria(botonCancelar);
        var fila = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        fila.Controls.Add(BtnAceptar);
        fila.Controls.Add(botonCancelar);
        panel.Controls.Add(fila, 0, 4);

        Controls.Add(panel);
        AcceptButton = BtnAceptar;
        CancelButton = botonCancelar;
    }

    internal int Usuario => (int)_usuario.Value;

    /// <summary>
    /// SelectedItem is never null here because the constructor always sets an index and
    /// DropDownList allows no free text. The result is the two-character code, such as "03".
    /// </summary>
    internal string Motivo => ((string)_motivo.SelectedItem!)[..2];

    private static Label EtiquetaCampo(string texto) => new()
    {
        Text = texto,
        ForeColor = Estilos.Tenue,
        Font = Estilos.Base(),
        AutoSize = true,
        Margin = new Padding(0, 8, 0, 4),
    };

    internal Button BtnAceptar { get; }

    /// <summary>
    /// Traslado defaults to "02". Every other type defaults to "03".
    /// </summary>
    internal static string MotivoDefault(TipoComprobante tipo) => tipo == TipoComprobante.Traslado ? "02" : "03";
}
