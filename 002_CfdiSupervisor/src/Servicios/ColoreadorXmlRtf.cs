using System;
using System.Globalization;
using System.Text;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Colorea el XML del CFDI convirtiéndolo a RTF, que es lo que un control de texto de Windows Forms sabe mostrar en
/// color.
/// </summary>
/// <remarks>
/// <para>
/// Es un coloreador LÉXICO, no un parser de XML: separa etiquetas, atributos, valores, signos, bloques especiales
/// (declaraciones, comentarios, CDATA) y texto y les asigna un color, pero no valida el documento. Un XML mal formado
/// también se colorea y se muestra; el XML original no se modifica.
/// </para>
/// <para>
/// El RTF se arma a mano: azules los nombres de etiqueta, morados los nombres de atributo, guinda los valores, grises los
/// signos, gris azulado los bloques especiales y casi negro el texto del documento.
/// </para>
/// </remarks>
internal static class ColoreadorXmlRtf
{
    /// <summary>
    /// Tamaño máximo del XML que se colorea. El RTF pesa más que el XML de entrada; por encima de este límite el texto se
    /// muestra sin color.
    /// </summary>
    internal const int LimiteCaracteres = 1_000_000;

    /// <summary>
    /// Entry 0 is the RTF default colour; entries 1 to 6 match the constants below in this order,
    /// so reordering either breaks the colours.
    /// </summary>
    private const string TablaColores =
        @"{\colortbl ;\red31\green95\blue169;\red122\green62\blue157;\red163\green21\blue21;\red128\green128\blue128;\red106\green115\blue125;\red36\green41\blue46;}";

    private const int Etiqueta = 1;
    private const int Atributo = 2;
    private const int Valor = 3;
    private const int Signo = 4;
    private const int Meta = 5;
    private const int Texto = 6;

    /// <summary>Devuelve el RTF, o <see langword="null"/> si el texto no conviene pintarse.</summary>
    /// <remarks>
    /// <see langword="null"/> significa "mostrarlo sin color", no un error.
    /// </remarks>
    internal static string? Colorear(string? xml, string fuente = "Consolas", int puntos = 9)
    {
        if (string.IsNullOrEmpty(xml) || xml.Length > LimiteCaracteres)
        {
            return null;
        }

        // Capacity is a guess; escaped non-ASCII text can grow larger than three times the input.
        var sb = new StringBuilder(xml.Length * 3);
        sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fmodern ").Append(EscaparTexto(fuente)).Append(@";}}");
        sb.Append(TablaColores);
        // RTF font size is in half points, so 9 points is written as \fs18.
        sb.Append(@"\f0\fs").Append(puntos * 2).Append(' ');

        var i = 0;
        while (i < xml.Length)
        {
            if (xml[i] != '<')
            {
                var fin = xml.IndexOf('<', i);
                if (fin < 0)
                {
                    fin = xml.Length;
                }
                Escribir(sb, Texto, xml[i..fin]);
                i = fin;
                continue;
            }

            // Order matters: "<!--" and "<![CDATA[" must be tried before the generic "<!" or they
            // would be painted as a declaration ending at the first ">".
            if (EsBloque(xml, i, "<?", "?>", out var finBloque) ||
                EsBloque(xml, i, "<!--", "-->", out finBloque) ||
                EsBloque(xml, i, "<![CDATA[", "]]>", out finBloque) ||
                EsBloque(xml, i, "<!", ">", out finBloque))
            {
                Escribir(sb, Meta, xml[i..finBloque]);
                i = finBloque;
                continue;
            }

            // A ">" inside a quoted attribute value ends the tag early; the rest is then painted
            // as text.
            var finEtiqueta = xml.IndexOf('>', i);
            if (finEtiqueta < 0)
            {
                // Etiqueta sin cerrar: el resto se escribe como texto antes que abandonar la vista.
                Escribir(sb, Texto, xml[i..]);
                break;
            }
            EscribirEtiqueta(sb, xml[i..(finEtiqueta + 1)]);
            i = finEtiqueta + 1;
        }
        sb.Append('}');
        return sb.ToString();
    }

    private static bool EsBloque(string xml, int i, string abre, string cierra, out int fin)
    {
        fin = i;
        if (!xml.AsSpan(i).StartsWith(abre, StringComparison.Ordinal))
        {
            return false;
        }
        var cierre = xml.IndexOf(cierra, i + abre.Length, StringComparison.Ordinal);
        // Un bloque sin cerrar (XML truncado) llega hasta el final del documento.
        fin = cierre < 0 ? xml.Length : cierre + cierra.Length;
        return true;
    }

    /// <summary>Separa una etiqueta en nombre, pares atributo=valor, comillas y signos.</summary>
    /// <remarks>
    /// Las comillas se reconocen como PAR: lo que va entre ellas es el valor.
    /// </remarks>
    private static void EscribirEtiqueta(StringBuilder sb, string etiqueta)
    {
        // The slice is safe because the caller always passes a string that starts with '<' and
        // ends with '>'.
        var miembros = etiqueta[1..^1];
        var vacia = miembros.EndsWith("/", StringComparison.Ordinal);
        if (vacia)
        {
            miembros = miembros[..^1];
        }

        Escribir(sb, Signo, "<");
        var pos = 0;
        if (pos < miembros.Length && miembros[pos] == '/')
        {
            Escribir(sb, Signo, "/");
            pos++;
        }

        // Nombre: hasta el primer blanco.
        var fin = pos;
        while (fin < miembros.Length && !char.IsWhiteSpace(miembros[fin]))
        {
            fin++;
        }
        Escribir(sb, Etiqueta, miembros[pos..fin]);
        pos = fin;

        while (pos < miembros.Length)
        {
            var blanco = pos;
            while (pos < miembros.Length && char.IsWhiteSpace(miembros[pos]))
            {
                pos++;
            }
            if (pos > blanco)
            {
                // Colour 0 selects the default colour, used for whitespace between attributes.
                Escribir(sb, 0, miembros[blanco..pos]);
            }
            if (pos >= miembros.Length)
            {
                break;
            }

            var igual = miembros.IndexOf('=', pos);
            if (igual < 0)
            {
                // An attribute with no '=' takes the rest of the tag, so parsing stops here.
                Escribir(sb, Atributo, miembros[pos..]);
                break;
            }
            Escribir(sb, Atributo, miembros[pos..igual]);
            Escribir(sb, Signo, "=");
            pos = igual + 1;

            if (pos < miembros.Length && (miembros[pos] == '"' || miembros[pos] == '\''))
            {
                var comilla = miembros[pos];
                var cierre = miembros.IndexOf(comilla, pos + 1);
                if (cierre < 0)
                {
                    // An unclosed quote takes the value to the end of the tag, and a closing quote
                    // is still drawn for symmetry.
                    cierre = miembros.Length;
                }
                Escribir(sb, Signo, comilla.ToString());
                Escribir(sb, Valor, miembros[(pos + 1)..cierre]);
                Escribir(sb, Signo, comilla.ToString());
                pos = cierre + 1;
            }
        }

        if (vacia)
        {
            Escribir(sb, Signo, "/");
        }
        Escribir(sb, Signo, ">");
    }

    private static void Escribir(StringBuilder sb, int color, string texto)
    {
        if (texto.Length == 0)
        {
            return;
        }
        // The space ends the \cfN control word; it is not part of the output text.
        sb.Append(@"\cf").Append(color).Append(' ').Append(EscaparTexto(texto));
    }

    private static string EscaparTexto(string texto)
    {
        var sb = new StringBuilder(texto.Length + 16);
        for (var k = 0; k < texto.Length; k++)
        {
            switch (texto[k])
            {
                case '\\':
                    sb.Append(@"\\");
                    break;
                case '{':
                    sb.Append(@"\{");
                    break;
                case '}':
                    sb.Append(@"\}");
                    break;
                case '\n':
                    sb.Append(@"\line ");
                    break;
                // CR is dropped because LF already emits \line; CRLF would otherwise give a double
                // break.
                case '\r':
                    break;
                case '\t':
                    sb.Append(@"\tab ");
                    break;
                default:
                    if (texto[k] < 128)
                    {
                        sb.Append(texto[k]);
                    }
                    else
                    {
                        // Fuera de ASCII se escribe \uN con el código en decimal (cultura invariante) y '?' como
                        // carácter de sustitución.
                        sb.Append(@"\u").Append(((int)texto[k]).ToString(CultureInfo.InvariantCulture)).Append('?');
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}
