/*
 * Checks that the Certificado attribute of the root element decodes from base64 into an X.509
 * certificate whose version is 3. AplicaA reads the attribute straight from the XML and applies
 * only when it is present and non-empty. Validar relies on that when it dereferences Xml and
 * DocumentElement. Validar runs three steps in order: base64 decode, certificate parse, then
 * version check. It returns a fatal failure with the same XPath at the first step that fails,
 * carrying either the exception message or the version found and the version required.
 */
using System.Security.Cryptography;
using System.Xml;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CER-002: El atributo Certificado (DER base64 del X.509) debe ser base64 válido
/// y decodificar a un X.509 v3 parseable.
/// </summary>
public sealed class ReglaCertificadoBase64Valido : IReglaSat
{
    public string Codigo => "CFDI40-COM-CER-002";
    public string Descripcion => "El atributo Certificado debe ser base64 válido y decodificar a un X.509 v3 parseable.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        var raiz = ctx.Xml?.DocumentElement;
        if (raiz is null)
        {
            return false;
        }

        // XmlElement.GetAttribute returns an empty string rather than null for a missing
        // attribute, so IsNullOrEmpty covers both the absent and the empty case.
        var certificado = raiz.GetAttribute("Certificado");
        return !string.IsNullOrEmpty(certificado);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var raiz = ctx.Xml!.DocumentElement!;
        var certificadoB64 = raiz.GetAttribute("Certificado");

        byte[] der;
        try
        {
            der = Convert.FromBase64String(certificadoB64);
        }
        catch (FormatException ex)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "El atributo Certificado no es base64 válido.",
                "/cfdi:Comprobante/@Certificado",
                new Dictionary<string, object> { ["error"] = ex.Message });
        }

        X509Certificate2 cert;
        try
        {
            // Only CryptographicException is turned into a rule failure here; malformed base64 has
            // already been reported above, and any other exception type propagates out of Validar.
            cert = new X509Certificate2(der);
        }
        catch (CryptographicException ex)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "Los bytes decodificados del Certificado no son un X.509 parseable.",
                "/cfdi:Comprobante/@Certificado",
                new Dictionary<string, object> { ["error"] = ex.Message });
        }

        // Disposes the certificate on both the version-failure path and the success path.
        using (cert)
        {
            if (cert.Version != 3)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"El Certificado decodificado es X.509 v{cert.Version}; el SAT requiere v3.",
                    "/cfdi:Comprobante/@Certificado",
                    new Dictionary<string, object>
                    {
                        ["versionEncontrada"] = cert.Version,
                        ["versionRequerida"] = 3,
                    });
            }

            return ResultadoRegla.Ok(Codigo);
        }
    }
}
