using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Cfdi.Core.CadenaOriginal;

/// <summary>
/// Implementación de la Cadena Original basada en el XSLT 4.0 oficial del SAT,
/// embebido como recurso. Las hojas importadas se resuelven desde recursos
/// embebidos (sin red) y el resultado se aplica sobre el XML.
/// </summary>
public sealed class XsltCadenaOriginal : IProveedorCadenaOriginal
{
    /// <summary>
    /// Resource names must match the assembly's default namespace plus folder path, or the stream
    /// lookup returns null.
    /// </summary>
    private const string RecursoXsltPrincipal = "Cfdi.Core.Esquemas.Resources.cadenaoriginal_4_0.xslt";
    private const string RecursoXsltUtilerias = "Cfdi.Core.Esquemas.Resources.utilerias.xslt";

    /// <summary>
    /// Compiled once on first use and shared by every call; Lazy with isThreadSafe ensures
    /// concurrent first calls compile only once, and a compile failure is cached and rethrown on
    /// later calls.
    /// </summary>
    private static readonly Lazy<XslCompiledTransform> _transformacion =
        new(Compilar, isThreadSafe: true);

    /// <inheritdoc />
    public string Generar(XmlDocument xml)
    {
        ArgumentNullException.ThrowIfNull(xml);

        using StringWriter salida = new();
        // A compiled transform can run from several threads at once, so the shared instance needs
        // no locking here.
        _transformacion.Value.Transform(xml, arguments: null, results: salida);
        string cadena = salida.ToString();
        // El XSLT ya devuelve la cadena original completa con `||`, pero
        // conservar un Trim() adicional protege contra futuras variaciones de
        // versión del XSLT que emitan separador/newline inicial o final.
        return cadena.Trim();
    }

    private static XslCompiledTransform Compilar()
    {
        // XslCompiledTransform con DtdProcessing.Prohibit, sin scripts ni
        // document(). Las referencias externas del XSLT se resuelven con
        // ResolvedorXsltSat desde recursos embebidos; cualquier otra URL
        // recibe una hoja vacía, de modo que nunca se accede a la red.
        using Stream stream = typeof(XsltCadenaOriginal).Assembly.GetManifestResourceStream(RecursoXsltPrincipal)
            ?? throw new InvalidOperationException($"No se encontró el recurso embebido '{RecursoXsltPrincipal}'.");

        // Prohibiting DTDs and clearing the resolver on the reader stops the main stylesheet from
        // pulling in external entities while it is parsed.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        using var reader = XmlReader.Create(stream, settings);

        var compilado = new XslCompiledTransform(enableDebug: false);

        // With the document() function and script blocks disabled, the compiled transform cannot
        // read other files or run embedded code while transforming.
        var xsltSettings = new XsltSettings(
            enableDocumentFunction: false,
            enableScript: false);

        // The resolver passed here is what makes xsl:import and xsl:include references load from
        // embedded resources; without it Load would use its default resolver for those URLs.
        compilado.Load(reader, xsltSettings, new ResolvedorXsltSat());

        return compilado;
    }
}

/// <summary>
/// XmlResolver que intercepta las referencias a las hojas XSLT del SAT y
/// devuelve los assets embebidos correspondientes, sustituyendo por completo
/// la fetch HTTP que haría <c>XslCompiledTransform.Load</c> por defecto.
/// Cualquier URL no reconocida recibe un stream vacío para garantizar que
/// nunca se escape a red durante la compilación.
/// </summary>
internal sealed class ResolvedorXsltSat : XmlResolver
{
    private const string RecursoUtilerias = "Cfdi.Core.Esquemas.Resources.utilerias.xslt";
    private const string RecursoPagos20 = "Cfdi.Core.Esquemas.Resources.Pagos20.xslt";
    private const string RecursoCartaPorte31 = "Cfdi.Core.Esquemas.Resources.CartaPorte31.xslt";
    private const string RecursoCce20 = "Cfdi.Core.Esquemas.Resources.ComercioExterior20.xslt";

    private const string UrlUtilerias = "http://www.sat.gob.mx/sitio_internet/cfd/2/cadenaoriginal_2_0/utilerias.xslt";
    private const string UrlPagos20 = "http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xslt";
    private const string UrlCartaPorte31 = "http://www.sat.gob.mx/sitio_internet/cfd/CartaPorte/CartaPorte31.xslt";
    private const string UrlCce20 = "http://www.sat.gob.mx/sitio_internet/cfd/ComercioExterior20/ComercioExterior20.xslt";

    /// <summary>XSLT mínimo válido que sirve para las URLs no reconocidas.</summary>
    private static readonly byte[] StylesheetVacio = Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
        "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"/>");

    /// <inheritdoc />
    public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
    {
        ArgumentNullException.ThrowIfNull(absoluteUri);

        // Matching is on the full absolute URI, ignoring case; a different scheme, host or path
        // falls through to the empty stylesheet.
        if (string.Equals(absoluteUri.AbsoluteUri, UrlUtilerias, StringComparison.OrdinalIgnoreCase))
        {
            Stream? stream = typeof(ResolvedorXsltSat).Assembly.GetManifestResourceStream(RecursoUtilerias);
            // A missing resource means a packaging problem, so it fails loudly instead of silently
            // producing an incomplete chain.
            return stream ?? throw new InvalidOperationException($"No se encontró el recurso embebido '{RecursoUtilerias}'.");
        }

        // Los complementos CCE / CartaPorte / Pagos son los XSLT oficiales del
        // SAT empaquetados al lado de la cadenaoriginal_4_0.xslt. Resolver
        // sus referencias a recursos embebidos evita la fetch HTTP que el
        // transformador intentaría al procesar un comprobante con esos complementos.
        if (string.Equals(absoluteUri.AbsoluteUri, UrlPagos20, StringComparison.OrdinalIgnoreCase))
        {
            Stream? stream = typeof(ResolvedorXsltSat).Assembly.GetManifestResourceStream(RecursoPagos20);
            return stream ?? throw new InvalidOperationException($"No se encontró el recurso embebido '{RecursoPagos20}'.");
        }

        if (string.Equals(absoluteUri.AbsoluteUri, UrlCartaPorte31, StringComparison.OrdinalIgnoreCase))
        {
            Stream? stream = typeof(ResolvedorXsltSat).Assembly.GetManifestResourceStream(RecursoCartaPorte31);
            return stream ?? throw new InvalidOperationException($"No se encontró el recurso embebido '{RecursoCartaPorte31}'.");
        }

        if (string.Equals(absoluteUri.AbsoluteUri, UrlCce20, StringComparison.OrdinalIgnoreCase))
        {
            Stream? stream = typeof(ResolvedorXsltSat).Assembly.GetManifestResourceStream(RecursoCce20);
            return stream ?? throw new InvalidOperationException($"No se encontró el recurso embebido '{RecursoCce20}'.");
        }

        // Any other URL gets a valid empty stylesheet rather than an error, so an unknown import
        // contributes no templates instead of reaching the network or failing compilation.
        return new MemoryStream(StylesheetVacio, writable: false);
    }

    /// <inheritdoc />
    public override System.Net.ICredentials? Credentials
    {
        // Credentials are ignored because this resolver never makes network requests.
        set { /* No acepta — la autenticación está fuera del alcance del resolver. */ }
    }
}
