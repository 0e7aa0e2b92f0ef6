using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Sat;

/// <summary>
/// Cliente SOAP de la consulta de estado de CFDI del SAT
/// (web service <c>ConsultaCFDIService.svc</c>, contrato
/// <c>IConsultaCFDIService</c>). El envelope se construye y la respuesta se
/// parsea a mano.
/// </summary>
public sealed class ConsultaEstadoSatSoap : IConsultaEstadoSat
{
    /// <summary>Endpoint de la consulta de estado de CFDI (valor por defecto de <see cref="OpcionesConsultaSat.UrlConsulta"/>).</summary>
    public const string UrlServicio =
        "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc";

    /// <summary>
    /// Sent as the SOAPAction header and must match the service contract's operation.
    /// </summary>
    private const string SoapAction = "http://tempuri.org/IConsultaCFDIService/Consulta";

    private static readonly XNamespace NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace NsTempuri = "http://tempuri.org/";
    private static readonly XNamespace NsXsi = "http://www.w3.org/2001/XMLSchema-instance";
    private const string NsRespuesta = "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio";

    private readonly HttpClient _http;
    private readonly string _url;

    public ConsultaEstadoSatSoap(HttpClient http)
        : this(http, Options.Create(new OpcionesConsultaSat()))
    {
    }

    /// <summary>Toma el endpoint de <see cref="OpcionesConsultaSat.UrlConsulta"/>.</summary>
    [ActivatorUtilitiesConstructor]
    public ConsultaEstadoSatSoap(HttpClient http, IOptions<OpcionesConsultaSat> opciones)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(opciones);
        _http = http;
        _url = opciones.Value.UrlConsulta;
    }

    public async Task<EstadoSatCfdi> ConsultarAsync(
        string rfcEmisor, string rfcReceptor, decimal total, string uuid,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rfcEmisor);
        ArgumentException.ThrowIfNullOrWhiteSpace(rfcReceptor);
        ArgumentException.ThrowIfNullOrWhiteSpace(uuid);

        // The arguments are inserted into the query expression as given, with no reformatting of
        // RFCs or UUID.
        string envelope = ConstruirEnvelope(rfcEmisor, rfcReceptor, total, uuid);

        using var request = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "text/xml"),
        };
        // TryAddWithoutValidation is used so the header value is sent exactly as written.
        request.Headers.TryAddWithoutValidation("SOAPAction", SoapAction);

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Non-2xx responses throw with the status code in the message, so callers can tell HTTP failures
        // apart from parse failures.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Consulta CFDI SAT respondió HTTP {(int)response.StatusCode} " +
                $"({response.ReasonPhrase}) para UUID {uuid}.");

        // The body is read fully into memory before parsing.
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParsearRespuesta(body, uuid);
    }

    private static string ConstruirEnvelope(string rfcEmisor, string rfcReceptor, decimal total, string uuid)
    {
        // El total se formatea con seis decimales y cultura invariante.
        string totalTexto = total.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
        // Example: a total of 1234.5 is sent as "tt=1234.500000".
        string expresion = $"?re={rfcEmisor}&rr={rfcReceptor}&tt={totalTexto}&id={uuid}";

        var envelope = new XElement(NsSoap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", NsSoap),
            new XAttribute(XNamespace.Xmlns + "tem", NsTempuri),
            new XElement(NsSoap + "Body",
                new XElement(NsTempuri + "Consulta",
                    new XElement(NsTempuri + "expresionImpresa", expresion))));

        // Disabled formatting sends the envelope without added whitespace between elements.
        return envelope.ToString(SaveOptions.DisableFormatting);
    }

    private static EstadoSatCfdi ParsearRespuesta(string xml, string uuid)
    {
        XDocument doc;
        // Only XmlException is wrapped; an XML body of the wrong shape reaches the Estado check
        // below instead.
        try { doc = XDocument.Parse(xml); }
        catch (XmlException ex) { throw new FormatException($"La respuesta de Consulta CFDI SAT para UUID {uuid} no es XML válido.", ex); }

        // Estado is the only required node. The other fields may be null.
        string estadoTexto = LeerNodo(doc, "Estado")
            ?? throw new FormatException(
                $"La respuesta de Consulta CFDI SAT para UUID {uuid} no contiene el nodo Estado " +
                $"en el namespace {NsRespuesta}.");

        // Any unrecognized text, including an unexpected state string, maps to NoEncontrado.
        EstadoSat estado = estadoTexto switch
        {
            "Vigente" => EstadoSat.Vigente,
            "Cancelado" => EstadoSat.Cancelado,
            _ => EstadoSat.NoEncontrado,
        };

        return new EstadoSatCfdi(
            Estado: estado,
            EstatusCancelacion: LeerNodo(doc, "EstatusCancelacion"),
            EsCancelable: LeerNodo(doc, "EsCancelable"),
            CodigoEstatus: LeerNodo(doc, "CodigoEstatus"));
    }

    /// <summary>
    /// Returns the first matching descendant anywhere in the document, or null.
    /// </summary>
    private static string? LeerNodo(XDocument doc, string localName)
    {
        // El match por LocalName y NamespaceName evita depender del prefijo
        // que use el SAT.
        XElement? nodo = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == localName && e.Name.NamespaceName == NsRespuesta);

        // A missing node is treated the same as a nil or empty one.
        if (nodo is null) return null;

        // xsi:nil se respeta igual que un nodo vacío: ambos son ausencia.
        if ((string?)nodo.Attribute(NsXsi + "nil") is "true") return null;
        // Whitespace-only text is returned as is; only the zero-length string becomes null.
        return nodo.Value is { Length: > 0 } valor ? valor : null;
    }
}
