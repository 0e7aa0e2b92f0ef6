using Cfdi.Admin.Forms;
using Cfdi.Core.Modelo;
using Cfdi.Supervisor.Servicios;

namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Pestaña «XML» del comprobante: el XML completo indentado y coloreado, con los botones Guardar como… y Copiar.
/// </summary>
/// <remarks>
/// El XML se guarda y se copia entero, tal como se cargó. Guardar como… abre el SaveFileDialog del sistema.
/// </remarks>
internal sealed class PanelXml : UserControl
{
    private readonly RichTextBox _texto;
    private readonly Button _btnGuardar;
    private readonly Button _btnCopiar;
    private readonly Label _lblEstado;

    private string _xml;
    private string _nombreSugerido;

    public PanelXml()
    {
        _texto = new RichTextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = RichTextBoxScrollBars.Both,
            WordWrap = false,
            Font = Estilos.Mono(),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            DetectUrls = false
        };

        _btnGuardar = new Button { Text = "Guardar como…", Width = 140, Height = 30 };
        _btnCopiar = new Button { Text = "Copiar", Width = 110, Height = 30 };
        _lblEstado = new Label
        {
            AutoSize = true,
            ForeColor = Estilos.Tenue,
            Font = Estilos.Base(),
            Padding = new Padding(0, 8, 0, 0)
        };

        _xml = string.Empty;
        _nombreSugerido = "comprobante.xml";

        Dock = DockStyle.Fill;
        BackColor = Estilos.Superficie;
        Padding = new Padding(8);

        var pie = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            BackColor = Estilos.Superficie
        };

        Estilos.Primaria(_btnGuardar);
        Estilos.Secundaria(_btnCopiar);

        pie.Controls.Add(_btnGuardar);
        pie.Controls.Add(_btnCopiar);
        pie.Controls.Add(_lblEstado);

        Controls.Add(_texto);
        Controls.Add(pie);

        _btnGuardar.Click += (_, _) => Guardar();
        _btnCopiar.Click += (_, _) => Copiar();
    }

    /// <summary>Carga el XML del comprobante y el nombre sugerido para guardarlo.</summary>
    public void Cargar(string xml, string nombreSugerido)
    {
        // A null XML is kept as empty, so later checks work on strings only.
        _xml = xml ?? string.Empty;
        _nombreSugerido = string.IsNullOrWhiteSpace(nombreSugerido) ? "comprobante.xml" : nombreSugerido;

        var hayXml = !string.IsNullOrWhiteSpace(_xml);
        var visible = hayXml
            ? Formatear(_xml)
            : "(este comprobante todavía no tiene XML: no ha sido timbrado)";

        // The size is truncated to whole points, for example 9.75 becomes 9. A null result falls
        // back to plain text.
        var rtf = hayXml ? ColoreadorXmlRtf.Colorear(visible, _texto.Font.Name, (int)_texto.Font.SizeInPoints) : null;
        if (rtf is not null)
        {
            _texto.Rtf = rtf;
        }
        else
        {
            // Sin RTF (o sin XML): texto plano, en negro para el XML y en tono tenue para el aviso.
            _texto.Clear();
            _texto.ForeColor = hayXml ? Color.Black : Estilos.Tenue;
            _texto.Text = visible;
        }

        // Dejar el caret al inicio del texto.
        _texto.SelectionStart = 0;
        _texto.SelectionLength = 0;

        // Both buttons are disabled when there is no XML; Guardar and Copiar also check for this
        // themselves.
        _btnGuardar.Enabled = hayXml;
        _btnCopiar.Enabled = hayXml;
        // The count is for the stored XML, not the reindented text, so it matches what is saved or
        // copied.
        _lblEstado.Text = hayXml ? $"{_xml.Length:N0} caracteres" : string.Empty;
    }

    /// <summary>Reindenta el XML; si no es parseable lo muestra tal cual (un XML raro no debe tapar su propio contenido).</summary>
    internal static string Formatear(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return string.Empty;

        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = Environment.NewLine,
                OmitXmlDeclaration = true
            };

            var sb = new System.Text.StringBuilder();

            // The declaration is written by hand because OmitXmlDeclaration is set; without this
            // the writer would emit one with its own encoding, which would not match the source.
            if (doc.Declaration is { } declaracion)
                sb.Append(declaracion).Append(Environment.NewLine);

            using (var writer = System.Xml.XmlWriter.Create(sb, settings))
                doc.Save(writer);

            return sb.ToString();
        }
        catch (System.Xml.XmlException)
        {
            // Only XmlException is caught; any other error still propagates.
            return xml;
        }
    }

    /// <summary>
    /// Nombre sugerido para «Guardar como…»: tipo y folio y, si hay UUID, su primer tramo en mayúsculas.
    /// </summary>
    internal static string NombreArchivo(TipoComprobante tipo, int folio, string? uuid)
    {
        // Only the first block of the UUID is kept, for example "ab12cd34-…" gives "-AB12CD34".
        var corto = string.IsNullOrWhiteSpace(uuid)
            ? string.Empty
            : "-" + uuid.Trim().Split('-')[0].ToUpperInvariant();

        // The enum name is used as written, for example Factura, 15 and that UUID give
        // "Factura-15-AB12CD34.xml".
        return $"{tipo}-{folio}{corto}.xml";
    }

    private void Guardar()
    {
        if (string.IsNullOrWhiteSpace(_xml))
            return;

        using var dialogo = new SaveFileDialog
        {
            Title = "Guardar XML del comprobante",
            Filter = "Archivo XML (*.xml)|*.xml|Todos los archivos (*.*)|*.*",
            FileName = _nombreSugerido,
            DefaultExt = "xml",
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialogo.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        try
        {
            // The original text is written, not the reindented copy, as UTF-8 without a BOM.
            System.IO.File.WriteAllText(dialogo.FileName, _xml, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            _lblEstado.Text = $"Guardado en {dialogo.FileName}";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(FindForm(), "No se pudo guardar el archivo:" + Environment.NewLine + ex.Message,
                "Guardar XML", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Copiar()
    {
        if (string.IsNullOrWhiteSpace(_xml))
            return;

        try
        {
            // SetText throws on an empty string, which the check above rules out.
            Clipboard.SetText(_xml);
            _lblEstado.Text = "Copiado al portapapeles.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            _lblEstado.Text = "No se pudo copiar (el portapapeles está ocupado).";
        }
    }
}
