// Part of the PAC/SAT stand-in: reads the operation out of a SOAP 1.1 request and writes answers and
// faults (SOAP faults go out with HTTP 500, as SOAP 1.1 servers send them).
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ServidorPac;

/// <summary>Sobres SOAP 1.1 de entrada y salida.</summary>
public static class Soap
{
    public static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>El elemento de la operación (primer hijo del Body), o null si no es un sobre SOAP.</summary>
    public static async Task<XElement?> LeerOperacionAsync(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var lector = new StreamReader(request.Body, Encoding.UTF8);
        string cuerpo = await lector.ReadToEndAsync().ConfigureAwait(false);
        try
        {
            return XDocument.Parse(cuerpo).Root?.Element(Env + "Body")?.Elements().FirstOrDefault();
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>Texto del hijo directo con ese nombre local, o null.</summary>
    public static string? Campo(XElement operacion, string nombre)
        => operacion.Elements().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value;

    public static IResult Respuesta(XElement contenido, int estatus = StatusCodes.Status200OK)
    {
        var sobre = new XElement(Env + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soapenv", Env.NamespaceName),
            new XElement(Env + "Body", contenido));
        return Results.Content(sobre.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8",
            Encoding.UTF8, estatus);
    }

    public static IResult Fault(string faultcode, string faultstring)
        => Respuesta(new XElement(Env + "Fault",
                new XElement("faultcode", faultcode),
                new XElement("faultstring", faultstring)),
            StatusCodes.Status500InternalServerError);
}
