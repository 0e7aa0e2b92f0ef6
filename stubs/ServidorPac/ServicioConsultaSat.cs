// Part of the SAT stand-in: SAT's ConsultaCFDIService (operation Consulta). Answers Vigente, Cancelado
// or "No Encontrado" from what the PAC stand-in stamped and cancelled, matching the printed
// expression's issuer, receiver, total and UUID as SAT does. Also the receiver's answer to a
// cancellation that waits on it (SAT's buzón, which can't be had): POST /receptor/{uuid}.
using System.Globalization;
using System.Xml.Linq;

namespace ServidorPac;

/// <summary>Consulta de estado de CFDI del SAT.</summary>
public sealed class ServicioConsultaSat(AlmacenEstado almacen, Bitacora bitacora)
{
    private static readonly XNamespace NsTempuri = "http://tempuri.org/";
    private static readonly XNamespace NsDatos = "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio";
    private static readonly XNamespace NsXsi = "http://www.w3.org/2001/XMLSchema-instance";

    public async Task<IResult> AtenderAsync(HttpRequest request)
    {
        XElement? operacion = await Soap.LeerOperacionAsync(request).ConfigureAwait(false);
        string? expresion = operacion is { Name.LocalName: "Consulta" } ? Soap.Campo(operacion, "expresionImpresa") : null;
        if (expresion is null)
            return Soap.Fault("s:Client", "Se esperaba Consulta con expresionImpresa.");

        // ?re=<RFC emisor>&rr=<RFC receptor>&tt=<total>&id=<UUID>
        Dictionary<string, string> campos = expresion.TrimStart('?').Split('&')
            .Select(par => par.Split('=', 2))
            .Where(par => par.Length == 2)
            .ToDictionary(par => par[0], par => par[1]);
        CfdiTimbrado? cfdi = almacen.PorUuid(campos.GetValueOrDefault("id") ?? "");
        if (cfdi is not null
            && (cfdi.RfcEmisor != campos.GetValueOrDefault("re")
                || cfdi.RfcReceptor != campos.GetValueOrDefault("rr")
                || !decimal.TryParse(campos.GetValueOrDefault("tt"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal total)
                || total != cfdi.Total))
            cfdi = null;

        bitacora.Escribir($"Consulta {campos.GetValueOrDefault("id")} {cfdi?.Estado ?? "No Encontrado"}");
        return Soap.Respuesta(new XElement(NsTempuri + "ConsultaResponse",
            new XElement(NsTempuri + "ConsultaResult",
                new XAttribute(XNamespace.Xmlns + "a", NsDatos.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "i", NsXsi.NamespaceName),
                new XElement(NsDatos + "CodigoEstatus", cfdi is null
                    ? "N - 602: Comprobante no encontrado."
                    : "S - Comprobante obtenido satisfactoriamente."),
                Dato("EsCancelable", cfdi?.EsCancelable),
                new XElement(NsDatos + "Estado", cfdi?.Estado ?? "No Encontrado"),
                Dato("EstatusCancelacion", cfdi?.EstatusCancelacion),
                new XElement(NsDatos + "ValidacionEFOS", "200"))));
    }

    /// <summary>El receptor acepta (Cancelado) o rechaza (Vigente, «Solicitud rechazada») una solicitud en proceso.</summary>
    public IResult Responder(string uuid, string? respuesta)
    {
        CfdiTimbrado? cfdi = almacen.PorUuid(uuid);
        if (cfdi is null)
            return Results.Text($"{uuid} no existe.", statusCode: StatusCodes.Status404NotFound);
        if (respuesta is not ("acepta" or "rechaza"))
            return Results.Text("Se espera respuesta=acepta o respuesta=rechaza.", statusCode: StatusCodes.Status400BadRequest);
        if (cfdi.EstatusCancelacion != CfdiTimbrado.EnProceso)
            return Results.Text($"{uuid} no tiene una solicitud de cancelación en proceso.", statusCode: StatusCodes.Status409Conflict);

        cfdi = respuesta == "acepta"
            ? cfdi with { FechaCancelacion = DateTime.Now, EstatusSolicitud = "Cancelado con aceptación" }
            : cfdi with { EstatusSolicitud = "Solicitud rechazada" };
        almacen.Guardar(cfdi);
        bitacora.Escribir($"Receptor {uuid} {respuesta}");
        return Results.Text($"{cfdi.Estado} · {cfdi.EstatusCancelacion}");
    }

    /// <summary>Un dato del resultado; sin valor va con <c>i:nil="true"</c>.</summary>
    private static XElement Dato(string nombre, string? valor)
        => valor is null
            ? new XElement(NsDatos + nombre, new XAttribute(NsXsi + "nil", "true"))
            : new XElement(NsDatos + nombre, valor);
}
