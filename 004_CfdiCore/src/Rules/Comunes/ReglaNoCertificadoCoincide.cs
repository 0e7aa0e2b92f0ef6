using System.Security.Cryptography.X509Certificates;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Sellado;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-CER-001 (esencial CASH-FIRO).
/// El atributo <c>NoCertificado</c> del Comprobante debe coincidir EXACTAMENTE con el
/// NoCertificado SAT calculado del certificado embebido en el atributo <c>Certificado</c>.
///
/// <para>
/// El cálculo del NoCertificado se delega al helper
/// <see cref="CargadorCsd.ExtraerNoCertificadoSat"/>.
/// </para>
///
/// <para>
/// <b>Sin material criptográfico:</b> la regla no requiere `.key` ni `.pfx` — solo lee
/// el atributo `Certificado` del Comprobante (presente ya en el XML, embebido como base64).
/// Para CFDIs sin Sello el atributo `Certificado` puede estar vacío; en ese caso la
/// regla no aplica.
/// </para>
/// </summary>
public sealed class ReglaNoCertificadoCoincide : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-CER-001";

    /// <inheritdoc />
    public string Descripcion => "NoCertificado debe coincidir con el SerialNumber SAT del Certificado embebido.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        var root = ctx.Xml?.DocumentElement;
        if (root is null) return false;

        // Solo aplica si el Comprobante ya trae AMBOS atributos llenos.
        var noCert = root.GetAttribute("NoCertificado");
        var cert = root.GetAttribute("Certificado");
        // Both attributes must be non-empty; if one is missing there is nothing to compare.
        return !string.IsNullOrEmpty(noCert) && !string.IsNullOrEmpty(cert);
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving operators rely on AplicaA having confirmed the root element exists.
        var root = ctx.Xml!.DocumentElement!;
        var noCertDeclarado = root.GetAttribute("NoCertificado");
        var certBase64 = root.GetAttribute("Certificado");

        byte[] certBytes;
        try
        {
            // Malformed base64 turns into a rule failure instead of an exception escaping the
            // rule.
            certBytes = Convert.FromBase64String(certBase64);
        }
        catch (FormatException ex)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "El atributo Certificado no es base64 válido — no se puede comparar contra NoCertificado.",
                "/cfdi:Comprobante/@Certificado",
                new Dictionary<string, object> { ["error"] = ex.Message });
        }

        X509Certificate2 x509;
        try
        {
            // Bytes that are not a certificate likewise become a failure pointing at the
            // Certificado attribute.
            x509 = new X509Certificate2(certBytes);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "El atributo Certificado no se pudo parsear como X.509 — no se puede comparar contra NoCertificado.",
                "/cfdi:Comprobante/@Certificado",
                new Dictionary<string, object> { ["error"] = ex.Message });
        }

        // The finally disposes the certificate on both the mismatch and the matching return.
        try
        {
            var noCertCalculado = CargadorCsd.ExtraerNoCertificadoSat(x509);

            // Ordinal, case-sensitive comparison: any difference in digits, padding or case fails.
            if (!string.Equals(noCertDeclarado, noCertCalculado, StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"NoCertificado declarado ('{noCertDeclarado}') no coincide con el SerialNumber SAT " +
                    $"calculado del certificado ('{noCertCalculado}').",
                    "/cfdi:Comprobante/@NoCertificado",
                    new Dictionary<string, object>
                    {
                        ["noCertificadoDeclarado"] = noCertDeclarado,
                        ["noCertificadoCalculado"] = noCertCalculado
                    });
            }

            return ResultadoRegla.Ok(Codigo);
        }
        finally
        {
            x509.Dispose();
        }
    }
}
