using System;
using System.Globalization;
using System.Text;
using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Extrae del XML del CFDI timbrado los 4 datos que necesita Cancelar. Nunca consulta BD:
/// el propio XML los trae (UUID en el TFD, RfcEmisor/RfcReceptor en los encabezados
/// y Total en el Comprobante).
/// </summary>
public static class ExtractorDatosCancelacion
{
    /// <summary>Marca de orden de bytes decodificada (U+FEFF).</summary>
    private const int CodigoBom = 0xFEFF;

    private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
    private const string NsTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

    /// <exception cref="ArgumentNullException">si <paramref name="xmlCfdi"/> es null.</exception>
    /// <exception cref="ArgumentException">si <paramref name="xmlCfdi"/> está vacío.</exception>
    /// <exception cref="FormatException">XML mal formado o faltan nodos o atributos requeridos.</exception>
    public static DatosCfdiCancelable Extraer(byte[] xmlCfdi)
    {
        ArgumentNullException.ThrowIfNull(xmlCfdi);
        if (xmlCfdi.Length == 0)
            throw new ArgumentException("XML del CFDI vacío.", nameof(xmlCfdi));

        // The bytes are always decoded as UTF-8, whatever encoding the XML declaration names.
        string texto = Encoding.UTF8.GetString(xmlCfdi);

        // Quita un BOM UTF-8 decodificado (U+FEFF) al inicio; XmlDocument.LoadXml no lo tolera.
        if (texto.Length > 0 && texto[0] == CodigoBom)
            texto = texto[1..];

        var doc = new XmlDocument { PreserveWhitespace = false };
        try
        {
            doc.LoadXml(texto);
        }
        catch (XmlException ex)
        {
            throw new FormatException("El XML del CFDI no es XML válido.", ex);
        }

        return ExtraerDeDoc(doc);
    }

    /// <inheritdoc cref="Extraer(byte[])"/>
    /// <exception cref="ArgumentException">si <paramref name="xmlCfdi"/> es null/vacío o solo espacios.</exception>
    public static DatosCfdiCancelable Extraer(string xmlCfdi)
    {
        // This overload rejects whitespace-only input up front. The byte overload lets such input
        // reach LoadXml and come back as FormatException.
        if (string.IsNullOrWhiteSpace(xmlCfdi))
            throw new ArgumentException("XML del CFDI vacío.", nameof(xmlCfdi));

        var doc = new XmlDocument { PreserveWhitespace = false };
        try
        {
            doc.LoadXml(xmlCfdi);
        }
        catch (XmlException ex)
        {
            throw new FormatException("El XML del CFDI no es XML válido.", ex);
        }

        return ExtraerDeDoc(doc);
    }

    private static DatosCfdiCancelable ExtraerDeDoc(XmlDocument doc)
    {
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("cfdi", NsCfdi);
        nsm.AddNamespace("tfd", NsTfd);

        if (doc.SelectSingleNode("/cfdi:Comprobante", nsm) is not XmlElement comprobante)
            throw new FormatException("El XML no tiene nodo raíz cfdi:Comprobante.");

        // The path is absolute from the root, so a TimbreFiscalDigital anywhere else in the
        // document is not accepted.
        var timbre = doc.SelectSingleNode("/cfdi:Comprobante/cfdi:Complemento/tfd:TimbreFiscalDigital", nsm) as XmlElement
            ?? throw new FormatException("El XML no contiene tfd:TimbreFiscalDigital bajo cfdi:Complemento.");

        // UUID is mandatory, but the two RFCs are not. A missing Emisor or Receptor yields an
        // empty string instead of an exception.
        string uuid = Requerido(timbre, "UUID");
        string rfcEmisor = LeerAtributo(doc, "/cfdi:Comprobante/cfdi:Emisor/@Rfc", nsm);
        string rfcReceptor = LeerAtributo(doc, "/cfdi:Comprobante/cfdi:Receptor/@Rfc", nsm);

        string totalTxt = comprobante.GetAttribute("Total");
        // Invariant culture with NumberStyles.Number reads "1160.00" as 1160.00 on any server
        // locale. An empty or missing Total fails here.
        if (!decimal.TryParse(totalTxt, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal total))
            throw new FormatException($"El atributo Total del comprobante no es un decimal válido: '{totalTxt}'.");

        return new DatosCfdiCancelable(uuid, rfcEmisor, rfcReceptor, total);
    }

    /// <summary>Lee un atributo obligatorio del elemento; ausente o vacío = XML mal formado.</summary>
    private static string Requerido(XmlElement el, string atributo)
    {
        string valor = el.GetAttribute(atributo);
        if (string.IsNullOrEmpty(valor))
            throw new FormatException($"Atributo requerido '{atributo}' ausente en <{el.Name}>.");
        return valor;
    }

    /// <summary>Valor de un atributo por XPath; el nodo ausente se trata como cadena vacía.</summary>
    private static string LeerAtributo(XmlDocument doc, string xpath, XmlNamespaceManager nsm)
        => doc.SelectSingleNode(xpath, nsm)?.Value ?? string.Empty;
}
