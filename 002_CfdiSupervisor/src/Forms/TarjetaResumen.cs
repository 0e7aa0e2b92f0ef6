using System.Drawing;
using System.Windows.Forms;

namespace Cfdi.Admin.Forms;

/// <summary>
/// Tarjeta de la fila de resumen: un título pequeño y un conteo grande, con una franja lateral del
/// color de acento.
/// </summary>
public sealed class TarjetaResumen : Panel
{
    private readonly Label _valor;
    private int _cuenta;

    /// <param name="titulo">Qué cuenta la tarjeta.</param>
    /// <param name="acento">Color de la franja lateral y del número.</param>
    public TarjetaResumen(string titulo, Color acento)
    {
        Width = 210;
        Height = 58;
        Margin = new Padding(0, 0, 12, 0);
        Padding = new Padding(0, 0, 8, 0);
        BackColor = Estilos.Superficie;

        var tituloLbl = new Label
        {
            Text = titulo,
            Dock = DockStyle.Top,
            Height = 24,
            Padding = new Padding(12, 0, 0, 0),
            TextAlign = ContentAlignment.BottomLeft,
            ForeColor = Estilos.Tenue,
            Font = Estilos.Base(),
        };
        _valor = new Label
        {
            Text = "0",
            Dock = DockStyle.Fill,
            ForeColor = acento,
            Font = new Font(Estilos.Titulo().FontFamily, 16f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
        };
        Controls.Add(_valor);
        Controls.Add(tituloLbl);
        // Added last so the docking lays the stripe out first, along the whole left edge.
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 4, BackColor = acento });
    }

    /// <summary>El conteo que muestra la tarjeta.</summary>
    public int Valor
    {
        get => _cuenta;
        set
        {
            _cuenta = value;
            _valor.Text = value.ToString("N0");
        }
    }
}
