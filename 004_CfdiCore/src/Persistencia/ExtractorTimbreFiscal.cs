/*
 * Parses a stamped CFDI byte array as XML and finds the TimbreFiscalDigital element under
 * Comprobante/Complemento, plus the Comprobante root. It reads their required attributes through
 * Requerido, which throws FormatException when any of them is missing or empty. The Emisor and
 * Receptor RFCs are optional and fall back to empty strings. It then builds a verification URL
 * from the RFCs, the normalized total, the UUID and the tail of the issuer seal, and returns all
 * of it as a TimbreFiscalInfo.
 */
using System.Globalization;
using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Persistencia;

/// <summary>Extrae el TFD (UUID, sellos) y construye la URL QR de un CFDI timbrado.</summary>
public static class ExtractorTimbreFiscal
{
    private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
    private const string NsTfd  = "http://www.sat.gob.mx/TimbreFiscalDigital";

    private const string UrlVerificacion =
        "https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx";

    /// <summary>
    /// Lee el CFDI timbrado (bytes) y devuelve los datos del TFD y la URL de
    /// verificación del QR.
    /// </summary>
    public static TimbreFiscalInfo Extraer(byte[] xmlTimbrado)
    {
        // Null and zero-length input are rejected before parsing, while malformed XML throws from
        // Load.
        ArgumentNullException.ThrowIfNull(xmlTimbrado);
        if (xmlTimbrado.Length == 0)
            throw new ArgumentException("XML timbrado vacío.", nameof(xmlTimbrado));

        var doc = new XmlDocument { PreserveWhitespace = false };
        using (var ms = new MemoryStream(xmlTimbrado))
            doc.Load(ms);

        // The XPath prefixes are bound to exactly these namespace URIs, so a document declared
        // under any other CFDI namespace matches nothing and ends in FormatException.
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("cfdi", NsCfdi);
        ns.AddNamespace("tfd",  NsTfd);

        // The TFD is looked up before the root, so a document with the wrong root reports the
        // missing TFD message rather than the missing root.
        var tfd = doc.SelectSingleNode("/cfdi:Comprobante/cfdi:Complemento/tfd:TimbreFiscalDigital", ns)
                  as XmlElement
                  ?? throw new FormatException(
                      "El XML no contiene tfd:TimbreFiscalDigital bajo cfdi:Complemento.");
        var comprobante = doc.SelectSingleNode("/cfdi:Comprobante", ns) as XmlElement
                          ?? throw new FormatException(
                              "El XML no tiene nodo raíz cfdi:Comprobante.");

        string uuid           = Requerido(tfd, "UUID");
        string fechaTimbrado  = Requerido(tfd, "FechaTimbrado");
        string noCertSat      = Requerido(tfd, "NoCertificadoSAT");
        string selloSat       = Requerido(tfd, "SelloSAT");
        string selloCfd       = Requerido(tfd, "SelloCFD");
        string selloEmisor    = Requerido(comprobante, "Sello");

        // RFCs del QR (re + rr).
        string rfcEmisor   = LeerRfcEmisor(doc, ns);
        string rfcReceptor = LeerRfcReceptor(doc, ns);
        string total       = comprobante.GetAttribute("Total");

        // Only whole seconds with no fraction and no time-zone suffix are accepted; any other
        // shape throws FormatException.
        DateTime fechaParsed = DateTime.ParseExact(
            fechaTimbrado, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        // The total is written with up to 6 decimals and no non-significant zeros, so 1234.5 becomes
        // "1234.5". An empty or unparseable Total becomes "0" instead of failing.
        string totalStr = decimal.TryParse(total, NumberStyles.Number, CultureInfo.InvariantCulture, out var iTotal)
                          ? iTotal.ToString("0.######", CultureInfo.InvariantCulture)
                          : "0";
        // Keeps the last eight characters of the issuer seal, and a seal shorter than eight is
        // used whole.
        string fe       = selloEmisor.Length >= 8 ? selloEmisor[^8..] : selloEmisor;

        // Only the two RFCs are URL-escaped; the total, UUID and seal tail are appended as they
        // are.
        string qr = $"{UrlVerificacion}"
                  + $"?re={Uri.EscapeDataString(rfcEmisor)}"
                  + $"&rr={Uri.EscapeDataString(rfcReceptor)}"
                  + $"&tt={totalStr}"
                  + $"&id={uuid}"
                  + $"&fe={fe}";

        return new TimbreFiscalInfo(
            Uuid: uuid,
            FechaTimbrado: fechaParsed,
            NoCertificadoSat: noCertSat,
            SelloSat: selloSat,
            SelloCfd: selloCfd,
            SelloEmisor: selloEmisor,
            QrUrl: qr);
    }

    private static string Requerido(XmlElement el, string atributo)
    {
        // GetAttribute returns an empty string for an absent attribute, so an absent attribute and
        // an empty one are rejected alike.
        var v = el.GetAttribute(atributo);
        if (string.IsNullOrEmpty(v))
            throw new FormatException(
                $"Atributo requerido '{atributo}' ausente en <{el.Name}>.");
        return v;
    }

    /// <summary>
    /// A missing Emisor node or Rfc attribute yields an empty string instead of an error, which
    /// leaves the re value empty in the QR URL.
    /// </summary>
    private static string LeerRfcEmisor(XmlDocument doc, XmlNamespaceManager nsm)
        => doc.SelectSingleNode("/cfdi:Comprobante/cfdi:Emisor/@Rfc", nsm)?.Value ?? "";

    private static string LeerRfcReceptor(XmlDocument doc, XmlNamespaceManager nsm)
        => doc.SelectSingleNode("/cfdi:Comprobante/cfdi:Receptor/@Rfc", nsm)?.Value ?? "";
}
