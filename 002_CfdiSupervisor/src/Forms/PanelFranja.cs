/*
 * Header panel that paints its own horizontal gradient, from dark blue on the left to the primary
 * blue on the right, over its whole client area.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Cfdi.Admin.Forms;

namespace Cfdi.Supervisor.Forms;

/// <summary>Franja de encabezado de la ventana principal: un degradado del color primario.</summary>
internal sealed class PanelFranja : Panel
{
    public PanelFranja()
    {
        DoubleBuffered = true;
        BackColor = Estilos.Primario;
        // Repaints the full gradient on resize instead of only the newly exposed strip.
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // A zero-sized area, such as a minimized window, can't build a gradient brush, so nothing
        // is painted.
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
        {
            return;
        }

        using var pincel = new LinearGradientBrush(
            ClientRectangle, Color.FromArgb(30, 58, 138), Estilos.Primario, LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(pincel, ClientRectangle);
    }
}
