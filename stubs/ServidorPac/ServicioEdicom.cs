// Part of the PAC stand-in: Edicom's CFDi SOAP 1.1 service. getCfdi/getCfdiTest check the seal
// against the certificate in the XML over the cadena original (Cfdi.Core's XSLT) and add a
// TimbreFiscalDigital 1.1 signed with the stand-in's own key; getUUID/getUUIDTest recognise a
// pre-timbre already stamped; getCfdiFromUUID hands a stamped XML back; cancelCFDiAsync records the
// cancellation (done at once, or in process where the receiver must accept it) and answers SAT's
// acuse. Rejections go out as SOAP faults "(NNN - texto)".
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Sellado;

namespace ServidorPac;

/// <summary>Operaciones SOAP del PAC.</summary>
public sealed class ServicioEdicom(
    AlmacenEstado almacen,
    CertificadoSat certificadoSat,
    IProveedorCadenaOriginal cadenaOriginal,
    OpcionesServidorPac opciones,
    Bitacora bitacora)
{
    private static readonly XNamespace NsEdicom = "http://cfdi.service.ediwinws.edicom.com";
    private static readonly XNamespace NsAcuse = "http://cancelacfd.sat.gob.mx";
    private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
    private const string NsTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
    private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";

    public async Task<IResult> AtenderAsync(HttpRequest request)
    {
        XElement? operacion = await Soap.LeerOperacionAsync(request).ConfigureAwait(false);
        if (operacion is null)
            return Soap.Fault("soapenv:Client", "(301 - La petición no es un sobre SOAP)");

        string nombre = operacion.Name.LocalName;
        try
        {
            if (Soap.Campo(operacion, "user") != opciones.Usuario || Soap.Campo(operacion, "password") != opciones.Contrasena)
                throw new FaultPac("300", "Usuario o contraseña inválidos");

            object resultado = nombre switch
            {
                "getCfdi" or "getCfdiTest" => Timbrar(Soap.Campo(operacion, "file"), nombre == "getCfdiTest"),
                "getUUID" or "getUUIDTest" => almacen.PorSello(LeerComprobante(Soap.Campo(operacion, "file")).DocumentElement!.GetAttribute("Sello"))?.Uuid ?? "",
                "getCfdiFromUUID" => ObtenerPorUuid(Soap.Campo(operacion, "rfc"), Soap.Campo(operacion, "uuid")),
                "cancelCFDiAsync" => Cancelar(operacion),
                _ => throw new FaultPac("301", $"Operación desconocida: {nombre}"),
            };
            bitacora.Escribir($"{nombre} atendido");
            return Soap.Respuesta(new XElement(NsEdicom + (nombre + "Response"),
                new XElement(NsEdicom + (nombre + "Return"), resultado)));
        }
        catch (FaultPac fault)
        {
            bitacora.Escribir($"{nombre} rechazado {fault.Message}");
            return Soap.Fault("soapenv:Server", fault.Message);
        }
    }

    private string Timbrar(string? archivo, bool pruebas)
    {
        XmlDocument doc = LeerComprobante(archivo);
        XmlElement raiz = doc.DocumentElement!;
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("cfdi", NsCfdi);
        ns.AddNamespace("tfd", NsTfd);

        string sello = raiz.GetAttribute("Sello");
        if (raiz.SelectSingleNode("cfdi:Complemento/tfd:TimbreFiscalDigital", ns) is not null || almacen.PorSello(sello) is not null)
            throw new FaultPac("307", "El CFDI contiene un timbre previo");

        string rfcEmisor = (raiz.SelectSingleNode("cfdi:Emisor/@Rfc", ns)?.Value) ?? "";
        VerificarSello(doc, raiz, sello, rfcEmisor);

        string uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        DateTime fecha = DateTime.Now;
        string fechaTexto = fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        string cadenaTfd = $"||1.1|{uuid}|{fechaTexto}|{opciones.RfcProvCertif}|{sello}|{certificadoSat.NoCertificado}||";

        XmlElement tfd = doc.CreateElement("tfd", "TimbreFiscalDigital", NsTfd);
        XmlAttribute ubicacion = doc.CreateAttribute("xsi", "schemaLocation", NsXsi);
        ubicacion.Value = NsTfd + " http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigitalv11.xsd";
        tfd.Attributes.Append(ubicacion);
        tfd.SetAttribute("Version", "1.1");
        tfd.SetAttribute("UUID", uuid);
        tfd.SetAttribute("FechaTimbrado", fechaTexto);
        tfd.SetAttribute("RfcProvCertif", opciones.RfcProvCertif);
        tfd.SetAttribute("SelloCFD", sello);
        tfd.SetAttribute("NoCertificadoSAT", certificadoSat.NoCertificado);
        tfd.SetAttribute("SelloSAT", certificadoSat.Firmar(cadenaTfd));

        // The Complemento goes after the Conceptos and before any Addenda.
        if (raiz.SelectSingleNode("cfdi:Complemento", ns) is not XmlElement complemento)
        {
            complemento = doc.CreateElement("cfdi", "Complemento", NsCfdi);
            raiz.InsertBefore(complemento, raiz.SelectSingleNode("cfdi:Addenda", ns));
        }
        complemento.AppendChild(tfd);

        using var salida = new MemoryStream();
        using (var escritor = XmlWriter.Create(salida, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            doc.Save(escritor);
        byte[] timbrado = salida.ToArray();

        string rfcReceptor = (raiz.SelectSingleNode("cfdi:Receptor/@Rfc", ns)?.Value) ?? "";
        decimal total = Numero(raiz.GetAttribute("Total")) ?? 0m;
        almacen.Guardar(new CfdiTimbrado(
            uuid, sello, rfcEmisor, rfcReceptor, total,
            Encoding.UTF8.GetString(timbrado), pruebas, fecha,
            ConAceptacion: CfdiTimbrado.RequiereAceptacion(raiz.GetAttribute("TipoDeComprobante"),
                total * (Numero(raiz.GetAttribute("TipoCambio")) ?? 1m), rfcReceptor)));
        return Comprimir(uuid, timbrado);
    }

    private static decimal? Numero(string texto)
        => decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor) ? valor : null;

    /// <summary>El sello debe verificar con el certificado del XML sobre la cadena original, y el certificado ser del emisor.</summary>
    private void VerificarSello(XmlDocument doc, XmlElement raiz, string sello, string rfcEmisor)
    {
        X509Certificate2 certificado;
        byte[] firma;
        try
        {
            certificado = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(raiz.GetAttribute("Certificado")));
            firma = Convert.FromBase64String(sello);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new FaultPac("302", "Sello mal formado o inválido");
        }

        using (certificado)
        {
            // Only the RFC in the subject, the serial number and the signature are checked; the
            // certificate's issuer, validity dates and revocation are not, whereas a real PAC
            // accepts only a SAT-issued CSD that is in force.
            if (rfcEmisor.Length == 0 || !certificado.Subject.Contains(rfcEmisor, StringComparison.Ordinal))
                throw new FaultPac("303", "Sello no corresponde a emisor");
            using RSA? rsa = certificado.GetRSAPublicKey();
            if (rsa is null
                || CargadorCsd.ExtraerNoCertificadoSat(certificado) != raiz.GetAttribute("NoCertificado")
                || !rsa.VerifyData(Encoding.UTF8.GetBytes(cadenaOriginal.Generar(doc)), firma,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new FaultPac("302", "Sello mal formado o inválido");
        }
    }

    private string ObtenerPorUuid(string? rfc, string? uuid)
    {
        CfdiTimbrado? cfdi = almacen.PorUuid(uuid ?? "");
        if (cfdi is null || cfdi.RfcEmisor != rfc)
            throw new FaultPac("205", "UUID no existe");
        return Comprimir(cfdi.Uuid, Encoding.UTF8.GetBytes(cfdi.Xml));
    }

    private object[] Cancelar(XElement operacion)
    {
        string rfcEmisor = Soap.Campo(operacion, "rfcE") ?? "";
        string uuid = Soap.Campo(operacion, "uuid") ?? "";
        try
        {
            using X509Certificate2 csd = X509CertificateLoader.LoadPkcs12(
                Convert.FromBase64String(Soap.Campo(operacion, "pfx") ?? ""), Soap.Campo(operacion, "pfxPassword"));
            if (!csd.HasPrivateKey || !csd.Subject.Contains(rfcEmisor, StringComparison.Ordinal))
                throw new FaultPac("310", "CSD inválido");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new FaultPac("310", "CSD inválido");
        }

        // SAT's EstatusUUID: 201 request received (cancelled now, or in process until the receiver
        // answers), 202 already cancelled, 203 not the issuer's, 205 unknown.
        CfdiTimbrado? cfdi = almacen.PorUuid(uuid);
        string estatus;
        if (cfdi is null)
            estatus = "205";
        else if (cfdi.RfcEmisor != rfcEmisor)
            estatus = "203";
        else if (cfdi.Estado == "Cancelado")
            estatus = "202";
        else
        {
            // A request repeated while the receiver still has to answer keeps its original term.
            DateTime ahora = DateTime.Now;
            cfdi = cfdi with { Motivo = Soap.Campo(operacion, "motivo") };
            cfdi = cfdi.ConAceptacion
                ? cfdi with
                {
                    FechaSolicitud = cfdi.EstatusSolicitud == CfdiTimbrado.EnProceso ? cfdi.FechaSolicitud : ahora,
                    EstatusSolicitud = CfdiTimbrado.EnProceso,
                }
                : cfdi with { FechaCancelacion = ahora, EstatusSolicitud = "Cancelado sin aceptación" };
            almacen.Guardar(cfdi);
            estatus = "201";
        }

        // The acuse is built unsigned, while the acuse SAT returns carries an XML signature.
        var acuse = new XElement(NsAcuse + "Acuse",
            new XAttribute("Fecha", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("RfcEmisor", rfcEmisor),
            new XElement(NsAcuse + "Folios",
                new XElement(NsAcuse + "UUID", uuid),
                new XElement(NsAcuse + "EstatusUUID", estatus)));

        return
        [
            new XElement(NsEdicom + "ack", Convert.ToBase64String(Encoding.UTF8.GetBytes(acuse.ToString(SaveOptions.DisableFormatting)))),
            new XElement(NsEdicom + "status", estatus),
            new XElement(NsEdicom + "uuid", uuid),
            new XElement(NsEdicom + "cancelQueryData",
                new XElement(NsEdicom + "status", cfdi?.Estado ?? "No Encontrado"),
                new XElement(NsEdicom + "cancelStatus", cfdi?.EstatusCancelacion ?? ""),
                new XElement(NsEdicom + "isCancelable", cfdi?.EsCancelable ?? "")),
        ];
    }

    /// <summary>El comprobante que viaja en Base64 en <c>file</c>; lo que no es un CFDI 4.0 es 301.</summary>
    private static XmlDocument LeerComprobante(string? archivo)
    {
        try
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.Load(new MemoryStream(Convert.FromBase64String(archivo ?? "")));
            if (doc.DocumentElement is { LocalName: "Comprobante", NamespaceURI: NsCfdi })
                return doc;
        }
        catch (Exception ex) when (ex is FormatException or XmlException)
        {
        }
        throw new FaultPac("301", "XML mal formado");
    }

    /// <summary>El XML timbrado en un ZIP, en Base64, como lo entrega el PAC.</summary>
    private static string Comprimir(string uuid, byte[] xml)
    {
        using var zip = new MemoryStream();
        using (var archivo = new ZipArchive(zip, ZipArchiveMode.Create))
        using (Stream entrada = archivo.CreateEntry(uuid + ".xml").Open())
            entrada.Write(xml);
        return Convert.ToBase64String(zip.ToArray());
    }
}
