/*
 * Verifies the Sello attribute of the root element as an RSA PKCS#1 v1.5 SHA-256 signature. The
 * public key comes from the base64 Certificado attribute, and the signed data is the UTF-8 bytes
 * of the cadena original that the injected provider rebuilds from the current XML. AplicaA gates
 * the rule on Sello, Certificado and NoCertificado all being non-empty, and Validar depends on
 * that gate having passed. Validar runs its steps in a fixed order: decode the certificate, decode
 * the seal, parse the X.509, get the RSA key, rebuild the cadena and verify. The expected failure
 * of each step becomes its own Falla, so only the first problem is reported.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Cfdi.Core.Abstractions;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-SEL-001</c>: el <c>Sello</c> declarado en el CFDI debe verificar
/// (RSA-SHA256/<c>RSASSA-PKCS1-v1_5</c>) contra la pública del <c>Certificado</c>
/// sobre la cadena original regenerada.
/// </summary>
/// <remarks>
/// <para>
/// Un sello que no verifica aquí equivale al rechazo <c>CFDI40102</c> del SAT.
/// </para>
/// <para>
/// La cadena original se regenera con <see cref="IProveedorCadenaOriginal"/> y se
/// verifica el sello sobre sus bytes UTF-8. Si la cadena regenerada difiriera de la
/// que el SAT produce, esta regla no lo detectaría.
/// </para>
/// </remarks>
public sealed class ReglaSelloValido : IReglaSat
{
    /// <summary>
    /// Set once by the constructor and read only in Validar, where it rebuilds the cadena original
    /// from ctx.Xml.
    /// </summary>
    private readonly IProveedorCadenaOriginal _cadenaOriginal;

    /// <summary>Crea la regla con el proveedor de cadena original inyectado.</summary>
    public ReglaSelloValido(IProveedorCadenaOriginal cadenaOriginal)
    {
        // Rejecting null here makes a missing provider fail when the rule is built rather than
        // inside Validar.
        ArgumentNullException.ThrowIfNull(cadenaOriginal);
        _cadenaOriginal = cadenaOriginal;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-SEL-001";

    /// <inheritdoc />
    public string Descripcion =>
        "El Sello debe verificar (RSA-SHA256/PKCS#1 v1.5) contra la pública del Certificado sobre la cadena original.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // A context without XML, or whose XML has no root element, makes the rule not apply.
        var comprobante = ctx.Xml?.DocumentElement;
        if (comprobante is null) return false;

        // XmlElement.GetAttribute returns an empty string for a missing attribute, so absent and
        // empty are treated alike. NoCertificado is only checked here and is not read by Validar.
        return !string.IsNullOrEmpty(comprobante.GetAttribute("Sello"))
            && !string.IsNullOrEmpty(comprobante.GetAttribute("Certificado"))
            && !string.IsNullOrEmpty(comprobante.GetAttribute("NoCertificado"));
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving access relies on AplicaA having returned true for this same context.
        var comprobante = ctx.Xml!.DocumentElement!;
        var selloBase64 = comprobante.GetAttribute("Sello");
        var certBase64 = comprobante.GetAttribute("Certificado");

        // The certificate is decoded before the seal, so when both attributes are bad base64 only
        // the Certificado failure is reported.
        byte[] certBytes;
        try
        {
            certBytes = Convert.FromBase64String(certBase64);
        }
        catch (FormatException ex)
        {
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: "El atributo Certificado no es base64 válido — no se puede verificar el sello.",
                xpath: "/cfdi:Comprobante/@Certificado",
                datos: new Dictionary<string, object> { ["error"] = ex.Message });
        }

        byte[] selloBytes;
        try
        {
            selloBytes = Convert.FromBase64String(selloBase64);
        }
        catch (FormatException ex)
        {
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: "El atributo Sello no es base64 válido — no se puede verificar.",
                xpath: "/cfdi:Comprobante/@Sello",
                datos: new Dictionary<string, object> { ["error"] = ex.Message });
        }

        X509Certificate2 cert;
        try
        {
            cert = new X509Certificate2(certBytes);
        }
        catch (CryptographicException ex)
        {
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: "El Certificado no se pudo parsear como X.509 — no se puede verificar el sello.",
                xpath: "/cfdi:Comprobante/@Certificado",
                datos: new Dictionary<string, object> { ["error"] = ex.Message });
        }

        // Disposes the certificate on every return below, including the early failures.
        using (cert)
        {
            // GetRSAPublicKey returns null when the certificate key is not RSA, for example an
            // elliptic-curve key. The key is disposed by the using.
            using var rsa = cert.GetRSAPublicKey();
            if (rsa is null)
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: "El Certificado no expone una clave RSA pública — solo se soportan CSDs RSA.",
                    xpath: "/cfdi:Comprobante/@Certificado",
                    datos: null);
            }

            string cadena;
            try
            {
                // Every exception from the provider is caught and reported with its type name,
                // since a cadena that cannot be rebuilt leaves nothing to verify against.
                cadena = _cadenaOriginal.Generar(ctx.Xml!);
            }
            catch (Exception ex)
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"No se pudo regenerar la cadena original sobre el XML actual: {ex.Message}",
                    xpath: null,
                    datos: new Dictionary<string, object>
                    {
                        ["tipoExcepcion"] = ex.GetType().FullName ?? "unknown",
                    });
            }

            // The seal is checked against these UTF-8 bytes, so a cadena that differs by even one
            // character or escape from the signed one fails verification.
            var cadenaBytes = Encoding.UTF8.GetBytes(cadena);
            bool verifica;
            try
            {
                // VerifyData hashes the bytes with SHA-256 itself and returns false on a mismatch.
                // A CryptographicException is turned into a Falla carrying both lengths.
                verifica = rsa.VerifyData(
                    cadenaBytes,
                    selloBytes,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException ex)
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"El sello del comprobante no verifica con la clave pública del certificado " +
                             $"(excepción criptográfica: {ex.Message}).",
                    xpath: "/cfdi:Comprobante/@Sello",
                    datos: new Dictionary<string, object>
                    {
                        ["error"] = ex.Message,
                        ["longitudCadena"] = cadenaBytes.Length,
                        ["longitudSello"] = selloBytes.Length,
                    });
            }

            if (verifica)
            {
                return ResultadoRegla.Ok(Codigo);
            }

            // Reached only when verification returned false. The serial number is read while cert
            // is still undisposed inside the using block.
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: "El sello del comprobante no verifica con la clave pública del certificado " +
                         "(equivalente al rechazo CFDI40102 del SAT). Posibles causas: NoCertificado se setea " +
                         "tarde, la cadena pasa por un XmlWriter que re-escapa & y < a &amp;/&lt;, o el " +
                         "certificado no corresponde al CSD que firmó.",
                xpath: "/cfdi:Comprobante/@Sello",
                datos: new Dictionary<string, object>
                {
                    ["longitudCadena"] = cadenaBytes.Length,
                    ["longitudSello"] = selloBytes.Length,
                    ["serialCertificado"] = cert.SerialNumber,
                });
        }
    }
}
