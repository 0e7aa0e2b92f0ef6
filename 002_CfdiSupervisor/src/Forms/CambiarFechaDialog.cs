/*
 * Modal dialog that collects one new date and time plus a reason, to apply to one or more summary
 * rows. The caller reads FechaNueva and Razon after the dialog closes with OK. The constructor
 * builds a one-column table with six auto-sized rows, in this order: a legend, a label, the date
 * picker, a label, the reason box and the buttons. The legend names the single comprobante, or
 * else gives how many rows will share the date.
 */
namespace Cfdi.Supervisor.Forms;

using System.Globalization;
using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;

/// <summary>
/// Captura la fecha nueva (con hora) y la razón para cambiar la fecha del CFDI de los comprobantes
/// seleccionados. La ventana de 72 h del SAT la valida el servicio al aplicar.
/// </summary>
internal sealed class CambiarFechaDialog : Form
{
    private readonly DateTimePicker _fecha;
    private readonly TextBox _razon;

    /// <param name="filas">Comprobantes que recibirán la misma fecha nueva.</param>
    public CambiarFechaDialog(IReadOnlyList<CfdiResumenDto> filas)
    {
        // Checked first because the legend below reads filas.Count and filas[0].
        ArgumentNullException.ThrowIfNull(filas);
        Text = "Cambiar fecha CFDI";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Estilos.Fondo;
        ClientSize = new Size(460, 300);
        Font = Estilos.Base();

        var leyenda = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 8), ForeColor = Estilos.TextoFuerte };
        // With one row it shows the type, the folio and the current date with its hour. With three
        // rows it shows "3 comprobantes recibirán la misma fecha." An empty list also takes this
        // branch and gives "0 comprobantes…".
        leyenda.Text = filas.Count == 1
            ? $"{GridCfdis.EtiquetaTipo(filas[0].Tipo)} {GridCfdis.FolioConFiscal(filas[0].Serie, filas[0].Folio)} · fecha actual {FormatearConHora(filas[0].Fecha)}"
            : $"{filas.Count:N0} comprobantes recibirán la misma fecha.";

        // Starts at the current local time. The format shows minutes only, but Value still carries
        // the seconds of DateTime.Now, so FechaNueva drops them.
        _fecha = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd/MM/yyyy HH:mm",
            Width = 180,
            Value = DateTime.Now,
            Font = Estilos.Base(),
        };
        _razon = new TextBox { Width = 420, Font = Estilos.Base() };
        Estilos.Campo(_razon);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(16), BackColor = Estilos.Fondo };
        // One AutoSize style per row, matching the six controls placed in rows 0 to 5 below.
        for (var i = 0; i < 6; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        layout.Controls.Add(leyenda, 0, 0);
        layout.Controls.Add(EtiquetaCampo("Fecha nueva (máximo 72 h antes o después de ahora)"), 0, 1);
        layout.Controls.Add(_fecha, 0, 2);
        layout.Controls.Add(EtiquetaCampo("Razón del cambio"), 0, 3);
        layout.Controls.Add(_razon, 0, 4);

        // DialogResult OK makes a click close the dialog and return OK, with no handler needed.
        BtnAceptar = new Button { Text = "Cambiar fecha", Width = 160, Height = 34, DialogResult = DialogResult.OK };
        Estilos.Primaria(BtnAceptar);
        var btnCancelar = new Button { Text = "Cancelar", Width = 110, Height = 34, DialogResult = DialogResult.Cancel };
        Estilos.Secundaria(btnCancelar);
        var botones = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        botones.Controls.Add(BtnAceptar);
        botones.Controls.Add(btnCancelar);
        layout.Controls.Add(botones, 0, 5);

        Controls.Add(layout);
        // Enter presses "Cambiar fecha" and Esc presses "Cancelar".
        AcceptButton = BtnAceptar;
        CancelButton = btnCancelar;
    }

    /// <summary>Fecha y hora nuevas, al minuto.</summary>
    internal DateTime FechaNueva
    {
        get
        {
            var v = _fecha.Value;
            // Rebuilds the value without seconds or milliseconds, so 14:30:47.123 becomes
            // 14:30:00. The result has Kind Unspecified, not Local.
            return new DateTime(v.Year, v.Month, v.Day, v.Hour, v.Minute, 0);
        }
    }

    /// <summary>
    /// Trimmed, so a blank box yields an empty string. The dialog itself never requires a reason.
    /// </summary>
    internal string Razon => _razon.Text.Trim();

    internal Button BtnAceptar { get; }

    /// <summary>Fecha corta en español con hora: "05 May 2026 14:30".</summary>
    internal static string FormatearConHora(DateTime fecha)
        => GridCfdis.FormatearFecha(fecha) + fecha.ToString(" HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Muted caption whose top margin of 8 separates it from the control above it.
    /// </summary>
    private static Label EtiquetaCampo(string texto) => new()
    {
        Text = texto,
        ForeColor = Estilos.Tenue,
        Font = Estilos.Base(),
        AutoSize = true,
        Margin = new Padding(0, 8, 0, 4),
    };
}
