// Part of the PAC/SAT stand-in: its own certificate and key, which sign the SelloSAT of each timbre.
// Made at first start (RSA 2048, self-signed, serial = 20 ASCII digits as SAT's) and kept beside
// the state as a PFX.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cfdi.Core.Sellado;

namespace ServidorPac;

/// <summary>Certificado propio del stand-in con el que firma el SelloSAT.</summary>
public sealed class CertificadoSat
{
    private const string NumeroCertificado = "20001000000300022323";
    private readonly X509Certificate2 _certificado;

    public CertificadoSat(OpcionesServidorPac opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        string ruta = Path.Combine(opciones.DirectorioDatos, "certificado-sat.pfx");
        if (!File.Exists(ruta))
        {
            Directory.CreateDirectory(opciones.DirectorioDatos);
            File.WriteAllBytes(ruta, Crear().Export(X509ContentType.Pkcs12));
        }
        _certificado = X509CertificateLoader.LoadPkcs12FromFile(ruta, null);
        NoCertificado = CargadorCsd.ExtraerNoCertificadoSat(_certificado);
    }

    /// <summary>Número del certificado, como va en <c>NoCertificadoSAT</c>.</summary>
    public string NoCertificado { get; }

    /// <summary>Firma la cadena (UTF-8, SHA-256, PKCS#1 v1.5) y la devuelve en Base64.</summary>
    public string Firmar(string cadena)
    {
        using RSA rsa = _certificado.GetRSAPrivateKey()!;
        return Convert.ToBase64String(
            rsa.SignData(Encoding.UTF8.GetBytes(cadena), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private static X509Certificate2 Crear()
    {
        using RSA rsa = RSA.Create(2048);
        var solicitud = new CertificateRequest(
            "CN=SERVICIO DE ADMINISTRACION TRIBUTARIA (stand-in), OID.2.5.4.45=SAT970701NN3",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        DateTimeOffset hoy = DateTimeOffset.UtcNow.Date;
        return solicitud.Create(solicitud.SubjectName, X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
            hoy.AddDays(-1), hoy.AddYears(4), Encoding.ASCII.GetBytes(NumeroCertificado)).CopyWithPrivateKey(rsa);
    }
}
