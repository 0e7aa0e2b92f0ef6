using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Configuracion;

namespace Cfdi.Core.Sellado;

/// <summary>
/// Resultado del sellado nativo. Los tres campos son los que se escriben con
/// SetAttribute sobre el elemento Comprobante.
/// </summary>
public sealed record SelloResult(
    string NoCertificado,
    string SelloBase64,
    string CertificadoBase64);

/// <summary>
/// Implementación nativa de <see cref="ISellador"/> sobre
/// <see cref="CargadorCsd"/> + <see cref="IProveedorCadenaOriginal"/>.
///
/// Algoritmo:
/// 1. Cargar X509Certificate2 con llave privada (PFX o CER+KEY).
/// 2. Extraer No. de Certificado vía serial bytes ASCII hex (no PEM, no GUID).
/// 3. Setear el atributo NoCertificado en el Comprobante y regenerar cadena
///    original sobre el documento ya rellenado.
/// 4. Firmar UTF-8 con SHA256 + RSA-PKCS1.
/// 5. Setear Sello (Base64) y Certificado (Base64 DER).
/// </summary>
public sealed class SelladorNativo : ISellador
{
    /// <summary>
    /// Produces the original string that gets signed; its output must reflect the NoCertificado
    /// attribute already set on the document.
    /// </summary>
    private readonly IProveedorCadenaOriginal _cadenaOriginal;

    public SelladorNativo(IProveedorCadenaOriginal cadenaOriginal)
    {
        ArgumentNullException.ThrowIfNull(cadenaOriginal);
        _cadenaOriginal = cadenaOriginal;
    }

    /// <summary>
    /// Sella el comprobante in-place: lo modifica para agregarle los atributos
    /// <c>NoCertificado</c>, <c>Sello</c> y <c>Certificado</c>, y retorna esos valores.
    ///
    /// El <c>XmlDocument</c> de entrada NO se clona, asumiendo que el caller
    /// cede su ownership durante la llamada.
    /// </summary>
    public SelloResult Sellar(XmlDocument comprobante, CertificadoSello certificado)
    {
        ArgumentNullException.ThrowIfNull(comprobante);
        ArgumentNullException.ThrowIfNull(certificado);
        // The attributes are written on the root element, so a document without one cannot be
        // sealed.
        if (comprobante.DocumentElement is null)
            throw new InvalidOperationException("El XmlDocument no tiene elemento raíz.");

        // 1) Cargar el certificado (CER+KEY si vienen ambos, si no el PFX).
        X509Certificate2 cert = (certificado.CerBytes is { Length: > 0 } && certificado.KeyBytes is { Length: > 0 })
            ? CargadorCsd.Cargar(certificado.CerBytes, certificado.KeyBytes, certificado.PasswordKey)
            : CargadorCsd.Cargar(certificado.RutaPfx, certificado.PasswordPfx);
        // The certificate is created here and always disposed in the finally, including when the
        // signature or original-string step throws.
        try
        {
            using RSA rsa = cert.GetRSAPrivateKey()
                ?? throw new InvalidOperationException(
                    "El certificado no contiene una llave RSA privada; solo se soportan CSDs RSA.");

            // 2) Extraer No. de Certificado.
            string noCert = CargadorCsd.ExtraerNoCertificadoSat(cert);

            // 3) Extraer Certificado en Base64 (DER) para embeber en el CFDI.
            string cerB64 = Convert.ToBase64String(cert.RawData);

            // 4) Setear NoCertificado en el comprobante y regenerar la cadena
            //    original.
            XmlElement raiz = comprobante.DocumentElement!;
            // This must happen before the original string is generated, because NoCertificado is
            // part of the signed content. Setting it later would invalidate the seal.
            raiz.SetAttribute("NoCertificado", noCert);

            // If this throws, the document keeps the new NoCertificado attribute but has no Sello
            // or Certificado.
            string cadena = _cadenaOriginal.Generar(comprobante);

            // 5) Sellar UTF-8 con SHA256 + RSA-PKCS1.
            byte[] cadenaBytes = Encoding.UTF8.GetBytes(cadena);
            // SHA-256 with PKCS#1 v1.5 padding over the UTF-8 bytes. A different encoding or
            // padding would give a signature that does not verify against the same string.
            byte[] firma = rsa.SignData(cadenaBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string selloB64 = Convert.ToBase64String(firma);

            // 6) Escribir Sello + Certificado en el comprobante.
            raiz.SetAttribute("Sello", selloB64);
            // Sello and Certificado are written after signing so they do not affect the original
            // string that was signed.
            raiz.SetAttribute("Certificado", cerB64);

            // The returned values are identical to the attributes now present in the document.
            return new SelloResult(noCert, selloB64, cerB64);
        }
        finally
        {
            cert.Dispose();
        }
    }
}
