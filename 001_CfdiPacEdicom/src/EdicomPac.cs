using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Pac;
using Cfdi.Core.Sellado;
using Cfdi.Pac.Edicom.Diagnostico;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Timeout;
using Polly.Wrap;

namespace Cfdi.Pac.Edicom;

/// <summary>
/// Implementación del PAC de Edicom mediante SOAP/HTTP.
/// </summary>
public sealed class EdicomPac : IPac
{
    private readonly HttpClient _http;
    private readonly OpcionesPacEdicom _opciones;

    /// <summary>
    /// Donde guardar un expediente de cancelación. Es opcional: un <see cref="EdicomPac"/>
    /// construido sin él cancela exactamente igual, solo que no escribe volcado.
    /// </summary>
    private readonly Diagnostico.IEscritorVolcadoCancelacion? _escritorVolcado;

    /// <summary>Espacio de nombres SOAP 1.1 (envelope).</summary>
    private static readonly XNamespace SoapEnv =
        "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>Espacio de nombres del servicio Edicom.</summary>
    private static readonly XNamespace CfdiNs =
        "http://cfdi.service.ediwinws.edicom.com";

    /// <summary>
    /// Código con el que el PAC reporta que no reconoce el UUID.
    /// </summary>
    private const string CodigoNoReconocido = "202";

    /// <summary>
    /// Texto del fault con el que el PAC reporta que no reconoce el UUID, para cuando el
    /// código no viene en el fault.
    /// </summary>
    private const string FaultNoReconocido = "No se ha podido comprobar el UUID";

    public EdicomPac(HttpClient http, IOptions<OpcionesPacEdicom> opciones,
        IEscritorVolcadoCancelacion? escritorVolcado = null)
    {
        // The writer stays optional. Without it, a cancellation does everything except write the
        // dump.
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(opciones);
        _http = http;
        _opciones = opciones.Value;
        _escritorVolcado = escritorVolcado;
    }

    // ------------------------------------------------------------------ Timbrado

    /// <inheritdoc/>
    public async Task<byte[]> TimbrarAsync(
        byte[] xmlSellado,
        CredencialesPac cred,
        bool esAmbientePruebas,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(xmlSellado);
        ArgumentNullException.ThrowIfNull(cred);
        if (xmlSellado.Length == 0)
            throw new ArgumentException("El XML sellado está vacío.", nameof(xmlSellado));

        // In the test environment, only the operation name and endpoint change. The envelope
        // layout is the same.
        string operacion = esAmbientePruebas ? "getCfdiTest" : "getCfdi";
        string endpoint
            = esAmbientePruebas ? _opciones.EndpointPruebas : _opciones.EndpointProduccion;

        string envelope = ConstruirEnvelope(operacion, cred, xmlSellado);

        // Una bitácora por operación: registra cada intento y si algo llegó a enviarse.
        var bitacora = new BitacoraTransmision();

        // Policy.WrapAsync treats the first policy as the outermost. TechoTotal caps the whole
        // operation, every retry included. Timeout is innermost, so it limits each single attempt.
        // RetryHandshake sits between them, so each of its TLS retries gets its own per-attempt
        // timeout, and all of them count against one outer Retry attempt.
        AsyncPolicyWrap wrap = Policy.WrapAsync(
            PoliticasPac.TechoTotal(_opciones.TechoTotalSegundos),
            PoliticasPac.Retry(_opciones.MaxReintentos),
            // Reintentos propios para fallas del handshake TLS, entre el Retry y el Timeout
            // por intento.
            PoliticasPac.RetryHandshake(3),
            PoliticasPac.Timeout(_opciones.TimeoutSegundos));

        try
        {
            // The token passed in comes from the policy chain, so the per-attempt timeout and the
            // overall ceiling can cancel the send. Using ct directly here would bypass them.
            return await wrap.ExecuteAsync(token => EnviarYParsear(endpoint, operacion, envelope,
                    bitacora, token), ct).ConfigureAwait(false);
        }
        catch (TimeoutRejectedException timeoutEx)
        {
            throw new ExcepcionPac(
                $"El PAC no respondió dentro del tiempo permitido " +
                $"(techo total {_opciones.TechoTotalSegundos}s, por intento {_opciones.TimeoutSegundos}s). " +
                bitacora.Resumen(),
                esTransiente: true, inner: timeoutEx);
        }
        catch (HttpRequestException httpEx)
        {
            // EnviadoAlPac se toma de la bitácora: false solo si ningún intento llegó a
            // enviar el request.
            throw new ExcepcionPac(
                "Falla de red al contactar el PAC: " + DescribirCadena(httpEx) + " " + bitacora.Resumen(),
                esTransiente: true, inner: httpEx,
                seEnvioAlgo: bitacora.SeEnvioAlgo);
        }
    }

    // ------------------------------------------------------------------ Cancelación

    /// <inheritdoc/>
    public async Task<ResultadoCancelacion> CancelarAsync(
        SolicitudCancelacion sol,
        CredencialesPac cred,
        CancellationToken ct = default)
    {
        // This validation guarantees a certificate with a private key, so Certificado can be
        // dereferenced when building the PFX.
        ValidarSolicitud(sol, cred);

        // cancelCFDiAsync(user, password, rfcE, rfcR, uuid, total, pfx, pfxPassword, motivo, sustitucion, test)
        // Siempre contra el endpoint de producción.
        string endpoint = _opciones.EndpointProduccion;

        // El PFX de la firma es el certificado con su llave empaquetado en un PKCS12 efímero.
        (byte[] pfxBytes, string pfxPassword) = EmpaquetadorPfx.Empaquetar(sol.Certificado!);
        string envelope = ConstruirEnvelopeCancelacion("cancelCFDiAsync", cred, sol, pfxBytes,
            pfxPassword);

        // El envelope crudo trae la llave privada en Base64 (vía <pfx>): se redacta antes de
        // guardarlo.
        var expediente = new ExpedienteCancelacion(
            sol,
            envelopeRedactado: RedactorEnvelopeCancelacion.Redactar(envelope, pfxBytes),
            huellaPfx: RedactorEnvelopeCancelacion.HuellaPfx(pfxBytes));

        // Unlike stamping, there is no TechoTotal here. The time spent is bounded only by the
        // cancellation retries, the ordinary retries and the per-attempt Timeout. RetryCancelacion
        // is outermost, so each of its rounds runs the full inner Retry again.
        AsyncPolicyWrap wrap = Policy.WrapAsync(
            PoliticasPac.RetryCancelacion(
                _opciones.MaxReintentosCancelacion,
                _opciones.EsperaBaseReintentoCancelacionMs),
            PoliticasPac.Retry(_opciones.MaxReintentos),
            PoliticasPac.Timeout(_opciones.TimeoutSegundos));

        try
        {
            ResultadoCancelacion resultado = await wrap.ExecuteAsync(
                    token => EnviarCancelacion(endpoint, "cancelCFDiAsync", envelope, expediente,
                        token),
                    ct)
                .ConfigureAwait(false);

            // This is set only when a result was returned. The finally block archives right after,
            // so the flag must be set before leaving the try.
            expediente.ResultadoNoAceptado = !resultado.Aceptada;
            return resultado;
        }
        catch (TimeoutRejectedException timeoutEx)
        {
            throw new ExcepcionPac(
                $"El PAC no respondió dentro del timeout ({_opciones.TimeoutSegundos}s).",
                esTransiente: true, inner: timeoutEx);
        }
        catch (HttpRequestException httpEx)
        {
            throw new ExcepcionPac(
                "Falla de red al contactar el PAC: " + DescribirCadena(httpEx),
                esTransiente: true, inner: httpEx);
        }
        finally
        {
            // This runs on success and on every exception, so a failed cancellation also reaches
            // ArchivarExpediente. ResultadoNoAceptado keeps its default when no result came back.
            ArchivarExpediente(expediente);
        }
    }

    /// <summary>
    /// Entrega el expediente al escritor de volcado salvo que no merezca guardarse. Nunca
    /// revienta: una falla al escribir no tumba la cancelación.
    /// </summary>
    private void ArchivarExpediente(ExpedienteCancelacion expediente)
    {
        try
        {
            // This check is inside the try, so nothing on this path can escape ArchivarExpediente.
            if (_escritorVolcado is null || !expediente.MereceArchivarse)
                return;

            _escritorVolcado.Escribir(expediente);
        }
        catch
        {
            // A propósito: el volcado es auxiliar y no debe afectar el resultado de la cancelación.
        }
    }

    // ------------------------------------------------------------------ Consulta por UUID

    /// <inheritdoc/>
    /// <remarks>
    /// Usa <c>getCfdiFromUUID</c> con el RFC del emisor, siempre contra producción. Toda falla
    /// lanza <see cref="ExcepcionPac"/>.
    /// </remarks>
    public async Task<byte[]?> ObtenerCfdiPorUuidAsync(
        string uuid,
        string rfcEmisor,
        CredencialesPac cred,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(uuid))
            throw new ArgumentException("UUID requerido.", nameof(uuid));
        if (string.IsNullOrWhiteSpace(rfcEmisor))
            throw new ArgumentException("RFC emisor requerido.", nameof(rfcEmisor));
        ArgumentNullException.ThrowIfNull(cred);

        // getCfdiFromUUID apunta a producción: no hay variante Test.
        string operacion = "getCfdiFromUUID";
        // The provider's test flag is not used for lookups. This always goes to production.
        string endpoint = _opciones.EndpointProduccion;

        string envelope = ConstruirEnvelopeObtenerPorUuid(operacion, cred, rfcEmisor, uuid);
        var bitacora = new BitacoraTransmision();

        AsyncPolicyWrap wrap = Policy.WrapAsync(
            PoliticasPac.TechoTotal(_opciones.TechoTotalSegundos),
            PoliticasPac.Retry(_opciones.MaxReintentos),
            // Handshake TLS, igual que en timbrado.
            PoliticasPac.RetryHandshake(3),
            PoliticasPac.Timeout(_opciones.TimeoutSegundos));

        try
        {
            return await wrap.ExecuteAsync(
                    token => EnviarYParsear(endpoint, operacion, envelope, bitacora, token),
                    ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutRejectedException timeoutEx)
        {
            throw new ExcepcionPac(
                $"El PAC no respondió dentro del tiempo permitido " +
                $"(techo total {_opciones.TechoTotalSegundos}s, por intento {_opciones.TimeoutSegundos}s). " +
                bitacora.Resumen(),
                esTransiente: true, inner: timeoutEx);
        }
        catch (HttpRequestException httpEx)
        {
            throw new ExcepcionPac(
                "Falla de red al contactar el PAC: " + DescribirCadena(httpEx) + " " + bitacora.Resumen(),
                esTransiente: true, inner: httpEx);
        }
    }

    /// <summary>
    /// This follows at most four levels of InnerException after the top message. For example, "A
    /// &lt;&lt; [IOException] B &lt;&lt; [SocketException] C".
    /// </summary>
    internal static string DescribirCadena(Exception ex)
    {
        var resumen = new StringBuilder(ex.Message);

        Exception? inner = ex.InnerException;
        for (int nivel = 0; inner != null && nivel < 4; inner = inner.InnerException, nivel++)
            resumen.Append(" << [").Append(inner.GetType().Name).Append("] ").Append(inner.Message);

        return resumen.ToString();
    }

    /// <summary>
    /// Cuerpo de respuesta ausente: no se sabe si el PAC procesó la petición. Se lanza como
    /// transitorio y marcado como respuesta vacía.
    /// </summary>
    private static void LanzarSiElCuerpoEstaVacio(string cuerpoSoap, string operacion)
    {
        if (string.IsNullOrWhiteSpace(cuerpoSoap))
            throw new ExcepcionPac(
                $"El PAC respondió con el cuerpo vacío en '{operacion}': no se puede saber " +
                "si el comprobante se timbró. No se reintenta desde aquí (reenviar duplicaría); " +
                "corra 'cfdi recovery reconciliar' para preguntarle al PAC con el pre-timbre.",
                esTransiente: true, respuestaVacia: true);
    }

    /// <summary>
    /// ¿La excepción es la de una respuesta sin cuerpo? Vive junto a
    /// <see cref="LanzarSiElCuerpoEstaVacio"/>, que es la única que la produce.
    /// </summary>
    internal static bool EsRespuestaVacia(Exception ex)
        => ex is ExcepcionPac pac && pac.RespuestaVacia;

    /// <summary>
    /// ¿El fallo es un handshake TLS que no se completó? Recorre la cadena de
    /// InnerException buscando una <see cref="System.Security.Authentication.AuthenticationException"/>.
    /// </summary>
    internal static bool EsFallaDeHandshake(Exception ex)
    {
        // This checks the exception itself plus up to four inner ones. An AuthenticationException
        // nested deeper is not detected.
        const int maximoNiveles = 5; // la excepción misma y hasta cuatro internas.

        for (int nivel = 0; ex != null && nivel < maximoNiveles; ex = ex.InnerException, nivel++)
        {
            if (ex is System.Security.Authentication.AuthenticationException)
                return true;
        }

        return false;
    }

    /// <summary>
    /// ¿El PAC dijo que no reconoce el UUID? Por el código del fault o, si no viene, por el
    /// texto del fault.
    /// </summary>
    private static bool EsNoReconocido(ExcepcionPac ex)
        => ex.CodigoErrorPac == CodigoNoReconocido
           || (ex.Message?.Contains(FaultNoReconocido, StringComparison.OrdinalIgnoreCase) ?? false);

    // ------------------------------------------------------------------ Consulta del UUID

    /// <inheritdoc/>
    /// <remarks>
    /// Usa <c>getUUID</c> (o <c>getUUIDTest</c>) con el XML sellado. Devuelve null si la
    /// respuesta no trae UUID o si el PAC responde con un fault de UUID no reconocido; todo lo
    /// demás lanza <see cref="ExcepcionPac"/>.
    /// </remarks>
    public async Task<string?> ConsultarUuidTimbradoAsync(
        byte[] xmlSellado,
        CredencialesPac cred,
        bool esAmbientePruebas,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(xmlSellado);
        ArgumentNullException.ThrowIfNull(cred);
        if (xmlSellado.Length == 0)
            throw new ArgumentException("El XML sellado está vacío.", nameof(xmlSellado));

        string operacion = esAmbientePruebas ? "getUUIDTest" : "getUUID";
        string endpoint
            = esAmbientePruebas ? _opciones.EndpointPruebas : _opciones.EndpointProduccion;

        string envelope = ConstruirEnvelope(operacion, cred, xmlSellado);

        AsyncPolicyWrap wrap = Policy.WrapAsync(
            PoliticasPac.TechoTotal(_opciones.TechoTotalSegundos),
            PoliticasPac.Retry(_opciones.MaxReintentos),
            PoliticasPac.RetryHandshake(3),
            PoliticasPac.Timeout(_opciones.TimeoutSegundos));

        try
        {
            return await wrap.ExecuteAsync(
                    token => EnviarYParsearUuid(endpoint, operacion, envelope, token), ct)
                .ConfigureAwait(false);
        }
        catch (ExcepcionPac ex) when (!ex.EsTransiente && EsNoReconocido(ex))
        {
            // Fault del PAC que dice no reconocer el UUID: no hay timbrado.
            return null;
        }
        catch (TimeoutRejectedException ex)
        {
            throw new ExcepcionPac(
                $"El PAC no respondió dentro del timeout ({_opciones.TimeoutSegundos}s).",
                esTransiente: true, inner: ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ExcepcionPac(
                "Falla de red al contactar el PAC: " + DescribirCadena(ex),
                esTransiente: true, inner: ex);
        }
    }

    private async Task<string?> EnviarYParsearUuid(
        string endpoint, string operacion, string envelope, CancellationToken ct)
    {
        using var contenido = new StringContent(envelope, Encoding.UTF8, "text/xml");
        contenido.Headers.ContentType = new MediaTypeHeaderValue("text/xml")
        {
            CharSet = "utf-8"
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = contenido
        };
        // SOAP 1.1 expects the SOAPAction header to be present. An empty quoted value sends ""
        // rather than omitting it.
        request.Headers.Add("SOAPAction", "\"\"");

        using var respuestaHttp = await _http.SendAsync(request, ct).ConfigureAwait(false);

        string cuerpo = await respuestaHttp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // Only status codes of 500 and above are checked here. A 4xx body goes on to the normal
        // parse and is reported from what the XML contains.
        if ((int)respuestaHttp.StatusCode >= 500)
        {
            // Un 5xx con soap:Fault se reporta como fault del PAC.
            LanzarSiHaySoapFault(cuerpo);
            throw new ExcepcionPac(
                $"El PAC respondió con código HTTP {(int)respuestaHttp.StatusCode}: {cuerpo}",
                esTransiente: (int)respuestaHttp.StatusCode >= 500);
        }

        return ExtraerUuidDeRespuesta(cuerpo, operacion);
    }

    /// <summary>Texto del nodo <c>Return</c>, o null si falta o está vacío.</summary>
    private static string? ExtraerUuidDeRespuesta(string cuerpoSoap, string operacion)
    {
        LanzarSiElCuerpoEstaVacio(cuerpoSoap, operacion);

        XDocument doc;
        try
        {
            doc = XDocument.Parse(cuerpoSoap);
        }
        catch (Exception ex)
        {
            throw new ExcepcionPac(
                "La respuesta del PAC no es XML válido: " + ex.Message,
                esTransiente: false, inner: ex);
        }

        XElement? bodyUuid = doc.Root?.Element(SoapEnv + "Body");
        if (bodyUuid is null)
            throw new ExcepcionPac("La respuesta SOAP no tiene Body.", esTransiente: false);

        // Un fault del PAC es un fallo, no "sin timbrado": se revisa primero.
        LanzarSiHayFault(bodyUuid);

        // Descendants searches at any depth and matches by local name only, so the response
        // namespace does not matter.
        XElement? response = bodyUuid.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == operacion + "Response");

        if (response is null)
            throw new ExcepcionPac(
                $"La respuesta SOAP no contiene el elemento '{operacion}Response'. Cuerpo: {bodyUuid}",
                esTransiente: false);

        string returnLocalName = operacion + "Return";

        string? returnText = response.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == returnLocalName)
            ?.Value?.Trim();

        // An empty or missing Return element is read as "no stamp" and returns null, not an error.
        if (string.IsNullOrEmpty(returnText))
            return null;

        // Format "D" accepts only 32 hex digits grouped 8-4-4-4-12 with hyphens. Braces,
        // parentheses or a bare 32-digit form make this throw.
        if (!Guid.TryParseExact(returnText, "D", out _))
            throw new ExcepcionPac(
                $"El PAC devolvió en '{returnLocalName}' algo que no es un UUID canónico: '{returnText}'.",
                esTransiente: false);

        return returnText;
    }

    // ------------------------------------------------------------------ Helpers


    private static void ValidarSolicitud(SolicitudCancelacion sol, CredencialesPac cred)
    {
        ArgumentNullException.ThrowIfNull(sol);
        ArgumentNullException.ThrowIfNull(cred);
        if (string.IsNullOrWhiteSpace(sol.Uuid))
            throw new ArgumentException("UUID requerido.", nameof(sol));
        if (string.IsNullOrWhiteSpace(sol.RfcEmisor))
            throw new ArgumentException("RFC emisor requerido.", nameof(sol));
        if (string.IsNullOrWhiteSpace(sol.RfcReceptor))
            throw new ArgumentException("RFC receptor requerido para cancelCFDiAsync.", nameof(sol));
        if (sol.Total < 0m)
            throw new ArgumentException("Total no puede ser negativo.", nameof(sol));
        if (sol.Certificado is null || !sol.Certificado.HasPrivateKey)
            throw new ArgumentException(
                "Certificado con llave privada requerido para cancelCFDiAsync.", nameof(sol));
        // Regla SAT: motivo 01 (errores con relación) exige el folio del CFDI que sustituye.
        if (sol.Motivo == "01"
            && string.IsNullOrWhiteSpace(sol.FolioSustitucion))
            throw new ArgumentException(
                "FolioSustitucion requerido cuando Motivo es '01'.", nameof(sol));
    }

    /// <summary>
    /// Llama al PAC para un intento de cancelación y anota en el expediente la respuesta
    /// recibida o la falla.
    /// </summary>
    private async Task<ResultadoCancelacion> EnviarCancelacion(
        string endpoint,
        string operacion,
        string envelope,
        ExpedienteCancelacion expediente,
        CancellationToken ct)
    {
        IntentoCancelacion intento = expediente.AbrirIntento();
        try
        {
            using var contenido = new StringContent(envelope, Encoding.UTF8, "text/xml");
            contenido.Headers.ContentType = new MediaTypeHeaderValue("text/xml")
            {
                CharSet = "utf-8"
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = contenido
            };
            request.Headers.Add("SOAPAction", "\"\"");

            using var respuestaHttp = await _http.SendAsync(request, ct).ConfigureAwait(false);

            string cuerpo = await respuestaHttp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The status, headers and body are recorded before the 5xx check, so a failed attempt
            // still keeps what the provider returned.
            intento.Anotar((int)respuestaHttp.StatusCode, FormatearEncabezados(respuestaHttp), cuerpo);

            if ((int)respuestaHttp.StatusCode >= 500)
            {
                // Un 5xx con soap:Fault se reporta como fault del PAC.
                LanzarSiHaySoapFault(cuerpo);
                throw new ExcepcionPac(
                    $"El PAC respondió con código HTTP {(int)respuestaHttp.StatusCode}: {cuerpo}",
                    esTransiente: true);
            }

            return ParsearRespuestaCancelacion(cuerpo, operacion);
        }
        catch (Exception ex)
        {
            // Fault del PAC, red o timeout: todo queda anotado en el intento.
            intento.AnotarFalla(ex);
            // A bare throw keeps the original exception type, so the retry and timeout policies
            // above still see TimeoutRejectedException or HttpRequestException.
            throw;
        }
    }

    /// <summary>"nombre: valor1,valor2" para todos los encabezados de la respuesta, en una linea.</summary>
    private static string FormatearEncabezados(HttpResponseMessage respuesta)
    {
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> todos
            = respuesta.Headers.Concat(respuesta.Content.Headers);
        // Response and content headers are merged. A header with several values becomes "name:
        // v1,v2", and headers are separated by "; ".
        return string.Join("; ", todos.Select(h => h.Key + ": " + string.Join(",", h.Value)));
    }

    /// <summary>
    /// Construye el envelope SOAP 1.1 de <c>cancelCFDiAsync</c>:
    /// user, password, rfcE, rfcR, uuid, total, pfx (Base64 del PKCS12), pfxPassword,
    /// motivo, sustitucion y test.
    /// </summary>
    private static string ConstruirEnvelopeCancelacion(
        string operacion,
        CredencialesPac cred,
        SolicitudCancelacion sol,
        byte[] pfxBytes,
        string pfxPassword)
    {
        // Decimal en cultura invariante, sin exponente.
        string totalTexto = sol.Total.ToString("0.######",
            System.Globalization.CultureInfo.InvariantCulture);

        string pfxBase64 = Convert.ToBase64String(pfxBytes);

        var body = new XElement(CfdiNs + operacion,
            new XElement(CfdiNs + "user", cred.Usuario),
            new XElement(CfdiNs + "password", cred.Contrasena),
            new XElement(CfdiNs + "rfcE", sol.RfcEmisor),
            new XElement(CfdiNs + "rfcR", sol.RfcReceptor),
            new XElement(CfdiNs + "uuid", sol.Uuid),
            new XElement(CfdiNs + "total", totalTexto),
            new XElement(CfdiNs + "pfx", pfxBase64),
            new XElement(CfdiNs + "pfxPassword", pfxPassword),
            new XElement(CfdiNs + "motivo", sol.Motivo),
            new XElement(CfdiNs + "sustitucion", sol.FolioSustitucion ?? string.Empty),
            new XElement(CfdiNs + "test", sol.EsAmbientePruebas ? "true" : "false"));

        var doc = new XDocument(
            new XElement(SoapEnv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SoapEnv.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "cfdi", CfdiNs.NamespaceName),
                new XElement(SoapEnv + "Body", body)));

        // DisableFormatting adds no indentation or line breaks between elements.
        return doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Parsea la respuesta de <c>cancelCFDiAsync</c>: el acuse (Base64), el status, el UUID y
    /// el bloque <c>cancelQueryData</c> con el estado del CFDI. La cancelación se da por
    /// aceptada solo si el estado del CFDI es "Cancelado".
    /// </summary>
    internal static ResultadoCancelacion ParsearRespuestaCancelacion(
        string cuerpoSoap,
        string operacion)
    {
        LanzarSiElCuerpoEstaVacio(cuerpoSoap, operacion);

        XDocument doc;
        try
        {
            doc = XDocument.Parse(cuerpoSoap);
        }
        catch (Exception ex)
        {
            throw new ExcepcionPac(
                "La respuesta del PAC no es XML válido: " + ex.Message,
                esTransiente: false, inner: ex);
        }

        XElement? body = doc.Root?.Element(SoapEnv + "Body");
        if (body is null)
            throw new ExcepcionPac("La respuesta SOAP no tiene Body.", esTransiente: false);

        LanzarSiHayFault(body);

        XElement? cancelResponse = body.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == operacion + "Response");

        if (cancelResponse is null)
            throw new ExcepcionPac(
                $"La respuesta SOAP no contiene '{operacion}Response'. Cuerpo: {body}",
                esTransiente: false);

        XElement? returnElement = cancelResponse.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == operacion + "Return");

        if (returnElement is null)
            throw new ExcepcionPac(
                $"La respuesta SOAP no contiene '{operacion}Return' dentro de '{operacion}Response'.",
                esTransiente: false);

        // Campo and Hijo look only at direct children, unlike the Descendants searches above. A
        // "status" nested deeper is not picked up.
        static string? Campo(XElement raiz, string nombre)
            => raiz.Elements().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value?.Trim();

        static string? Hijo(XElement? padre, string nombre)
            => padre?.Elements().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value?.Trim();

        string? ack = Campo(returnElement, "ack");       // Base64 del acuse
        string? status = Campo(returnElement, "status");
        string? uuid = Campo(returnElement, "uuid");

        // El bloque interno aporta el estado real del CFDI.
        XElement? cancelQuery = returnElement.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "cancelQueryData");
        // Hijo tolerates a null parent, so a response without cancelQueryData gives null for all
        // three values.
        string? estadoCfdi = Hijo(cancelQuery, "status");
        string? cancelStatus = Hijo(cancelQuery, "cancelStatus");
        string? isCancelable = Hijo(cancelQuery, "isCancelable");

        // El acuse viaja en Base64; si no lo es, se conservan sus bytes tal cual.
        byte[]? acuseXml = null;
        // A receipt that is not valid Base64 is kept as its UTF-8 text bytes, so AcuseXml still
        // carries what the provider sent.
        if (!string.IsNullOrEmpty(ack))
        {
            try
            {
                acuseXml = Convert.FromBase64String(ack);
            }
            catch (FormatException)
            {
                acuseXml = Encoding.UTF8.GetBytes(ack);
            }
        }

        // El estatus del UUID también viaja dentro del acuse.
        string? estatusUuidAcuse = ExtraerEstatusUuidDelAcuse(acuseXml);

        // The comparison ignores case, so "cancelado" also counts. A missing cancelQueryData
        // leaves estadoCfdi null, and the result is then not accepted.
        bool cfdiCancelado = string.Equals(estadoCfdi, "Cancelado", StringComparison.OrdinalIgnoreCase);

        // Cancelación idempotente: si el PAC reporta UUID ya cancelado (estatus 202) en el
        // status o en el acuse, se trata como éxito.
        bool yaCancelado = cfdiCancelado && (status == CodigoNoReconocido || estatusUuidAcuse == CodigoNoReconocido);

        // The top-level status wins when it is present. The EstatusUUID read from the receipt is
        // used only when status is null or empty.
        string? estatus = !string.IsNullOrEmpty(status) ? status : estatusUuidAcuse;

        if (cfdiCancelado)
        {
            string? mensaje = yaCancelado
                ? $"UUID {uuid} ya estaba cancelado (idempotente; estatus 202)."
                : $"Cancelación confirmada por SAT (estado={estadoCfdi}, estatus={estatus}, uuid {uuid}).";

            return new ResultadoCancelacion(
                Aceptada: true,
                CodigoEstatus: estatus ?? string.Empty,
                Mensaje: mensaje,
                AcuseXml: acuseXml,
                PreviamenteCancelado: yaCancelado);
        }

        string mensajeRechazo = $"Cancelación NO confirmada (el CFDI sigue {estadoCfdi ?? "en estado desconocido"}). " +
                 $"cancelStatus={cancelStatus} isCancelable={isCancelable} status={status} " +
                 $"estatusUuidAcuse={estatusUuidAcuse} uuid={uuid}.";

        return new ResultadoCancelacion(
            Aceptada: false,
            CodigoEstatus: estatus ?? string.Empty,
            Mensaje: mensajeRechazo,
            AcuseXml: acuseXml);
    }

    /// <summary>Valor del primer elemento <c>EstatusUUID</c> del acuse, o null si no se puede leer.</summary>
    private static string? ExtraerEstatusUuidDelAcuse(byte[]? acuseXml)
    {
        if (acuseXml is null || acuseXml.Length == 0)
            return null;

        try
        {
            XDocument acuse = XDocument.Parse(Encoding.UTF8.GetString(acuseXml));

            return acuse.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "EstatusUUID")
                ?.Value?.Trim();
        }
        catch
        {
            // Un acuse ilegible para esta lectura auxiliar no debe tumbar el parseo.
            return null;
        }
    }

    /// <summary>
    /// Envía y parsea la operación, cerrando el intento en la bitácora pase lo que pase.
    /// </summary>
    private async Task<byte[]> EnviarYParsear(
        string endpoint,
        string operacion,
        string envelope,
        BitacoraTransmision bitacora,
        CancellationToken ct)
    {
        IntentoTransmision intento = bitacora.AbrirIntento();

        try
        {
            // ContenidoObservado en vez de StringContent, para anotar lo que sale de verdad
            // hacia el PAC.
            using var contenido = new ContenidoObservado(envelope, intento);

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = contenido
            };
            request.Headers.Add("SOAPAction", "\"\"");

            string cuerpo;

            using var respuestaHttp = await _http.SendAsync(request, ct).ConfigureAwait(false);

            cuerpo = await respuestaHttp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if ((int)respuestaHttp.StatusCode >= 500)
            {
                LanzarSiHaySoapFault(cuerpo);
                throw new ExcepcionPac(
                    $"El PAC respondió con código HTTP {(int)respuestaHttp.StatusCode}: {cuerpo}",
                    esTransiente: true);
            }

            byte[] resultado = ExtraerXmlTimbrado(cuerpo, operacion);
            // The attempt is closed as successful only after parsing succeeds. A fault or a
            // malformed body closes it with the exception in the catch.
            intento.Cerrar(null);
            return resultado;
        }
        catch (Exception ex)
        {
            intento.Cerrar(ex);
            throw;
        }
    }

    private static string ConstruirEnvelope(
        string operacion,
        CredencialesPac cred,
        byte[] xmlSellado)
    {
        string xmlBase64 = Convert.ToBase64String(xmlSellado);

        var doc = new XDocument(
            new XElement(SoapEnv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SoapEnv.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "cfdi", CfdiNs.NamespaceName),
                new XElement(SoapEnv + "Body",
                    new XElement(CfdiNs + operacion,
                        new XElement(CfdiNs + "user", cred.Usuario),
                        new XElement(CfdiNs + "password", cred.Contrasena),
                        new XElement(CfdiNs + "file", xmlBase64)))));

        return doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Envelope de la consulta por UUID: user, password, rfc del emisor y uuid.
    /// </summary>
    private static string ConstruirEnvelopeObtenerPorUuid(
        string operacion,
        CredencialesPac cred,
        string rfcEmisor,
        string uuid)
    {
        var doc = new XDocument(
            new XElement(SoapEnv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SoapEnv.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "cfdi", CfdiNs.NamespaceName),
                new XElement(SoapEnv + "Body",
                    new XElement(CfdiNs + operacion,
                        new XElement(CfdiNs + "user", cred.Usuario),
                        new XElement(CfdiNs + "password", cred.Contrasena),
                        new XElement(CfdiNs + "rfc", rfcEmisor),
                        new XElement(CfdiNs + "uuid", uuid)))));

        return doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Si el cuerpo es XML con un soap:Fault en el Body, lo lanza como <see cref="ExcepcionPac"/>.
    /// Un cuerpo ilegible se deja pasar.
    /// </summary>
    private static void LanzarSiHaySoapFault(string cuerpoSoap)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(cuerpoSoap);
        }
        catch
        {
            // A body that is not XML is left alone. The caller then throws its own HTTP status
            // error that includes the raw body.
            return; // el cuerpo ilegible lo reporta quien llama
        }

        XElement? body = doc.Root?.Element(SoapEnv + "Body");
        if (body is not null)
            LanzarSiHayFault(body);
    }

    private static void LanzarSiHayFault(XElement body)
    {
        XElement? fault = body.Element(SoapEnv + "Fault");

        if (fault is null)
            return;

        // An unqualified faultcode child is tried first. Failing that, any descendant with that
        // local name, in any namespace.
        string? faultCode = fault.Element("faultcode")?.Value
            ?? fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultcode")?.Value;

        string? faultString = fault.Element("faultstring")?.Value
            ?? fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value
            ?? "(sin faultstring)";

        throw new ExcepcionPac(
            "El PAC devolvió un soap:Fault: " + faultString,
            ResolverCodigoPac(faultCode, faultString),
            esTransiente: false);
    }

    /// <summary>
    /// Código de error del PAC: el faultcode cuando es numérico; si no, el código de tres
    /// dígitos del faultstring con la forma "(NNN -"; en otro caso, el faultcode tal cual.
    /// </summary>
    internal static string? ResolverCodigoPac(string? faultcode, string? faultstring)
    {
        // An empty faultcode would pass All(), which is why the whitespace check comes first. For
        // example, faultcode "soap:Server" with faultstring "Error (301 - dato inválido)" resolves
        // to "301". A faultcode of "305" is returned as is.
        if (!string.IsNullOrWhiteSpace(faultcode) && faultcode.All(char.IsAsciiDigit))
            return faultcode;

        if (!string.IsNullOrWhiteSpace(faultstring))
        {
            Match match = RegexCodigoPac.Match(faultstring);

            if (match.Success)
                return match.Groups[1].Value;
        }

        // This is reached when neither source yields a number. A null or non-numeric faultcode is
        // returned unchanged.
        return faultcode;
    }

    /// <summary>
    /// Código de tres dígitos entre paréntesis seguido de un guion, dentro del faultstring.
    /// </summary>
    private static readonly Regex RegexCodigoPac =
        new(@"\((\d{3})\s*-", RegexOptions.Compiled);

    /// <remarks>
    /// Extrae el XML timbrado del elemento <c>Return</c>: Base64 que puede venir comprimido en ZIP.
    /// </remarks>
    private static byte[] ExtraerXmlTimbrado(string cuerpoSoap, string operacion)
    {
        LanzarSiElCuerpoEstaVacio(cuerpoSoap, operacion);

        XDocument doc;
        try
        {
            doc = XDocument.Parse(cuerpoSoap);
        }
        catch (Exception ex)
        {
            throw new ExcepcionPac(
                "La respuesta del PAC no es XML válido: " + ex.Message,
                esTransiente: false, inner: ex);
        }

        XElement? body = doc.Root?.Element(SoapEnv + "Body");
        if (body is null)
            throw new ExcepcionPac("La respuesta SOAP no tiene Body.", esTransiente: false);

        LanzarSiHayFault(body);

        XElement? response = body.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == operacion + "Response");

        if (response is null)
            throw new ExcepcionPac(
                $"La respuesta SOAP no contiene el elemento '{operacion}Response'. Cuerpo: {body}",
                esTransiente: false);

        string returnLocalName = operacion + "Return";

        // Descendants returns the first element named <operation>Return, at any depth within the
        // response element.
        XElement? fileElement = response.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == returnLocalName);

        if (fileElement is null)
            throw new ExcepcionPac(
                $"La respuesta SOAP no contiene el elemento '{returnLocalName}' " +
                $"dentro de '{operacion}Response'.",
                esTransiente: false);

        string base64 = fileElement.Value?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(base64))
            throw new ExcepcionPac(
                $"El elemento 'return' está vacío en la respuesta de '{operacion}'.",
                esTransiente: false);

        byte[] xmlBytes;
        try
        {
            // Invalid Base64 is reported as a non-transient failure, because resending the same
            // request would return the same content.
            xmlBytes = Convert.FromBase64String(base64);
        }
        catch (FormatException ex)
        {
            throw new ExcepcionPac(
                $"El contenido de '{returnLocalName}' no es base64 válido: {ex.Message}",
                esTransiente: false, inner: ex);
        }

        // Si los bytes son un ZIP (firma PK\x03\x04) se extrae el XML del comprobante.
        if (xmlBytes.Length >= 4 &&
            xmlBytes[0] == 0x50 && xmlBytes[1] == 0x4B && xmlBytes[2] == 0x03 && xmlBytes[3] == 0x04)
        {
            return ExtraerXmlDeZip(xmlBytes);
        }

        return xmlBytes;
    }

    private static byte[] ExtraerXmlDeZip(byte[] zipBytes)
    {
        using var ms = new MemoryStream(zipBytes, writable: false);
        using ZipArchive archive = new(ms, ZipArchiveMode.Read);

        // Only the first entry ending in ".xml", ignoring case, is returned. Any other XML entries
        // are dropped.
        ZipArchiveEntry? xmlEntry = archive.Entries
            .FirstOrDefault(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));

        if (xmlEntry is null)
            throw new ExcepcionPac(
                "El ZIP del PAC no contiene ningún archivo .xml. " +
                "Entries: " + string.Join(", ", archive.Entries.Select(e => e.FullName)),
                esTransiente: false);

        using Stream entryStream = xmlEntry.Open();
        using MemoryStream copy = new();
        // The entry is copied whole into memory. The result must not outlive the archive, which is
        // disposed on return.
        entryStream.CopyTo(copy);
        return copy.ToArray();
    }
}
