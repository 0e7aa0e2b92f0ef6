using System.Drawing;
using System.Windows.Forms;

namespace Cfdi.Admin.Forms;

/// <summary>
/// Paleta, fuentes y estilos de botón compartidos por todas las ventanas del supervisor: fondo gris
/// claro, superficies blancas, un azul primario y pills de color por estado.
/// </summary>
public static class Estilos
{
    /// <summary>Estilo de una pill (etiqueta de estado con fondo de color).</summary>
    public enum TipoPill
    {
        Neutro,
        Ok,
        Aviso,
        Error,
        Info,
        Rojo,
        Ambar,
    }

    public static readonly Color Fondo = Color.FromArgb(244, 246, 249);
    public static readonly Color Superficie = Color.White;
    public static readonly Color Tenue = Color.FromArgb(107, 114, 128);
    public static readonly Color TextoFuerte = Color.FromArgb(31, 41, 55);
    public static readonly Color Primario = Color.FromArgb(37, 99, 235);
    public static readonly Color Borde = Color.FromArgb(226, 232, 240);
    public static readonly Color AcentoSuave = Color.FromArgb(224, 234, 252);
    public static readonly Color Aviso = Color.FromArgb(217, 119, 6);
    public static readonly Color Exito = Color.FromArgb(22, 163, 74);
    public static readonly Color TextoSobreFranja = Color.White;

    public static readonly Color TipoFacturaFg = Color.FromArgb(29, 78, 216);
    public static readonly Color TipoFacturaBg = Color.FromArgb(219, 234, 254);
    public static readonly Color TipoPagoFg = Color.FromArgb(21, 128, 61);
    public static readonly Color TipoPagoBg = Color.FromArgb(220, 252, 231);
    public static readonly Color TipoTrasladoFg = Color.FromArgb(180, 83, 9);
    public static readonly Color TipoTrasladoBg = Color.FromArgb(254, 243, 199);
    public static readonly Color TipoDocumentoFg = Color.FromArgb(109, 40, 217);
    public static readonly Color TipoDocumentoBg = Color.FromArgb(237, 233, 254);

    private static readonly Color Peligroso = Color.FromArgb(220, 38, 38);

    // Fonts are immutable and controls never dispose the font they are given, so one instance of
    // each serves every window.
    private static readonly Font FuenteBase = new("Segoe UI", 9.75f, FontStyle.Regular);
    private static readonly Font FuenteNegrita = new("Segoe UI", 9.75f, FontStyle.Bold);
    private static readonly Font FuenteTitulo = new("Segoe UI", 12f, FontStyle.Bold);
    private static readonly Font FuenteMono = new(FontFamily.GenericMonospace, 9.75f, FontStyle.Regular);

    public static Font Base() => FuenteBase;

    public static Font Negrita() => FuenteNegrita;

    public static Font Titulo() => FuenteTitulo;

    public static Font Mono() => FuenteMono;

    /// <summary>Botón de la acción principal: relleno primario y texto blanco.</summary>
    public static void Primaria(Button boton) => Pintar(boton, Primario, Color.White, Primario);

    /// <summary>Botón de una acción secundaria: superficie blanca con borde.</summary>
    public static void Secundaria(Button boton) => Pintar(boton, Superficie, TextoFuerte, Borde);

    /// <summary>Botón de una acción destructiva o irreversible: relleno rojo.</summary>
    public static void Peligro(Button boton) => Pintar(boton, Peligroso, Color.White, Peligroso);

    /// <summary>Campo de texto sobre superficie blanca con borde simple.</summary>
    public static void Campo(Control campo)
    {
        ArgumentNullException.ThrowIfNull(campo);
        campo.BackColor = Superficie;
        campo.ForeColor = TextoFuerte;
        if (campo is TextBoxBase texto)
        {
            texto.BorderStyle = BorderStyle.FixedSingle;
        }
    }

    /// <summary>Etiqueta con forma de pill, del color de <paramref name="tipo"/>.</summary>
    public static Label Pill(string texto, TipoPill tipo)
    {
        var pill = new Label
        {
            AutoSize = true,
            Padding = new Padding(10, 4, 10, 4),
            Font = Negrita(),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        ActualizarPill(pill, texto, tipo);
        return pill;
    }

    /// <summary>Cambia el texto y el color de una pill ya creada.</summary>
    public static void ActualizarPill(Label pill, string texto, TipoPill tipo)
    {
        ArgumentNullException.ThrowIfNull(pill);
        var (fg, bg) = ColoresEstado(tipo);
        pill.Text = texto;
        pill.ForeColor = fg;
        pill.BackColor = bg;
    }

    /// <summary>Color del texto y del fondo de cada estilo de pill.</summary>
    public static (Color Fg, Color Bg) ColoresEstado(TipoPill tipo) => tipo switch
    {
        TipoPill.Ok => (Color.FromArgb(21, 128, 61), Color.FromArgb(220, 252, 231)),
        TipoPill.Aviso => (Color.FromArgb(180, 83, 9), Color.FromArgb(254, 243, 199)),
        TipoPill.Error => (Color.FromArgb(185, 28, 28), Color.FromArgb(254, 226, 226)),
        TipoPill.Info => (Color.FromArgb(29, 78, 216), Color.FromArgb(219, 234, 254)),
        TipoPill.Rojo => (Color.White, Peligroso),
        TipoPill.Ambar => (TextoFuerte, Color.FromArgb(251, 191, 36)),
        _ => (Color.FromArgb(75, 85, 99), Color.FromArgb(241, 245, 249)),
    };

    /// <summary>Deja <paramref name="etiqueta"/> como aviso: texto ámbar sobre fondo ámbar claro.</summary>
    public static void EstadoAviso(Label etiqueta, string texto)
    {
        ActualizarPill(etiqueta, texto, TipoPill.Aviso);
        etiqueta.Padding = new Padding(8, 6, 8, 6);
    }

    private static void Pintar(Button boton, Color fondo, Color texto, Color borde)
    {
        ArgumentNullException.ThrowIfNull(boton);
        boton.FlatStyle = FlatStyle.Flat;
        boton.FlatAppearance.BorderColor = borde;
        boton.FlatAppearance.BorderSize = 1;
        boton.BackColor = fondo;
        boton.ForeColor = texto;
        boton.Cursor = Cursors.Hand;
        boton.UseVisualStyleBackColor = false;
    }
}
