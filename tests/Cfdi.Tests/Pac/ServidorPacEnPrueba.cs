/*
 * Sets up, once per test class, an in-process PAC/SAT HTTP server, a DI container configured to
 * call it, and a CSD generated in memory. InitializeAsync must finish before anything else: it
 * starts the server on port 0, reads the address actually bound, and only then builds the
 * configuration, so Servicios, Cer and Key are unset until it returns. Sellar combines the
 * container's ISellador with the generated certificate and key to produce the bytes the tests
 * send. DisposeAsync releases the container, then the server, then deletes the data folder handed
 * to the server.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Sellado;
using Cfdi.Pac.Edicom;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cfdi.Tests.Pac;

/// <summary>
/// The PAC/SAT stand-in started in-process on a free port with its own data folder, the container
/// as AddCfdiMotorEdicom builds it pointed at it, and a test CSD made in memory to seal with.
/// </summary>
public sealed class ServidorPacEnPrueba : IAsyncLifetime
{
    public const string Rfc = "EKU9003173C9";
    public const string RfcReceptor = "XAXX010101000";
    public const string Contrasena = "12345678a";
    /// <summary>
    /// This password belongs to the PAC account and is separate from Contrasena, which encrypts the
    /// CSD private key.
    /// </summary>
    public static readonly CredencialesPac Credenciales = new(Rfc, "PacPrueba2026");

    private WebApplication _app = null!;

    /// <summary>
    /// A fresh random folder per fixture instance, so separate runs do not share server state;
    /// DisposeAsync deletes it recursively.
    /// </summary>
    public string Directorio { get; } = Path.Combine(Path.GetTempPath(), "servidor-pac-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Servicios { get; private set; } = null!;
    public byte[] Cer { get; private set; } = [];
    public byte[] Key { get; private set; } = [];

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; the real address is only known after StartAsync,
        // which is why _app.Urls is read afterwards.
        _app = ServidorPac.Programa.CrearServidorPac(
            ["--ServidorPac:Url=http://127.0.0.1:0", $"--ServidorPac:DirectorioDatos={Directorio}"]);
        await _app.StartAsync();
        string url = _app.Urls.First();

        // Both the production and the test endpoint point at the same local server, so
        // esAmbientePruebas does not change where a call goes.
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Pac:Edicom:EndpointProduccion"] = url + "/EdiwinWS/services/CFDi",
            ["Pac:Edicom:EndpointPruebas"] = url + "/EdiwinWS/services/CFDi",
            ["Pac:Edicom:MaxReintentos"] = "0",
            ["Pac:Edicom:DirectorioVolcadoCancelacion"] = Path.Combine(Directorio, "volcado"),
            ["Sat:UrlConsulta"] = url + "/ConsultaCFDIService.svc",
        }).Build();
        var services = new ServiceCollection().AddSingleton(config).AddLogging();
        services.AddCfdiMotorEdicom(config, out _);
        // ValidateOnBuild makes a bad registration fail here, at fixture start, instead of inside
        // a test; ValidateScopes rejects resolving scoped services from the root provider.
        Servicios = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });

        // CSD as SAT issues them: serial = 20 ASCII digits, RFC in the subject, key as encrypted PKCS#8.
        using RSA rsa = RSA.Create(2048);
        var solicitud = new CertificateRequest($"CN=ESCUELA KEMPER URGATE, OID.2.5.4.45={Rfc}",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 cert = solicitud.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using X509Certificate2 conSerie = solicitud.Create(cert.SubjectName,
            X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
            cert.NotBefore, cert.NotAfter, Encoding.ASCII.GetBytes("30001000000500003416"));
        Cer = conSerie.RawData;
        // The key is exported encrypted under Contrasena with AES-256-CBC, SHA-256 and 2048
        // iterations; Sellar and CargadorCsd.Cargar are given the same password to open it.
        Key = rsa.ExportEncryptedPkcs8PrivateKey(Contrasena,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048));
    }

    /// <summary>A CFDI 4.0 sealed with the project's sealer, as the bytes the PAC receives.</summary>
    public byte[] Sellar(int folio)
    {
        var doc = new XmlDocument();
        // Only the folio varies between calls; the parties, date and the 100.00 totals are fixed,
        // and the tests reuse that total in the SAT query and the cancellation.
        doc.LoadXml($"""
            <?xml version="1.0" encoding="UTF-8"?>
            <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" Version="4.0" Serie="F" Folio="{folio}" Fecha="2026-05-04T10:00:00" SubTotal="100.00" Moneda="MXN" Total="100.00" TipoDeComprobante="I" Exportacion="01" MetodoPago="PUE" FormaPago="01" LugarExpedicion="42501"><cfdi:Emisor Rfc="{Rfc}" Nombre="ESCUELA KEMPER URGATE" RegimenFiscal="601"/><cfdi:Receptor Rfc="{RfcReceptor}" Nombre="PUBLICO EN GENERAL" DomicilioFiscalReceptor="42501" RegimenFiscalReceptor="616" UsoCFDI="S01"/><cfdi:Conceptos><cfdi:Concepto ClaveProdServ="01010101" Cantidad="1" ClaveUnidad="ACT" Descripcion="Servicio" ValorUnitario="100.00" Importe="100.00" ObjetoImp="01"/></cfdi:Conceptos></cfdi:Comprobante>
            """);
        // The sealer works on doc in place, and doc is saved only afterwards, so the output
        // carries whatever the sealer added.
        Servicios.GetRequiredService<ISellador>().Sellar(doc, CertificadoSello.DesdeBd(Cer, Key, Contrasena));
        using var salida = new MemoryStream();
        // UTF8Encoding(false) leaves out the byte-order mark; the inner using disposes and flushes
        // the writer before ToArray reads the stream.
        using (var escritor = XmlWriter.Create(salida, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            doc.Save(escritor);
        return salida.ToArray();
    }

    public async Task DisposeAsync()
    {
        // The container is released first while the server is still up, and the data folder is
        // deleted last, once the server has stopped.
        await Servicios.DisposeAsync();
        await _app.DisposeAsync();
        Directory.Delete(Directorio, recursive: true);
    }
}
