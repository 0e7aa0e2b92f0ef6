/*
 * Immutable records that gather one company's settings for issuing documents: its Rfc, signing
 * certificate, PAC credentials, output directory, two flags and business rules. CertificadoSello
 * has two factories. DesdeDisco fills only the PFX path and password. DesdeBd fills only the
 * .cer/.key bytes and the key password. Each factory leaves the other source's strings empty and
 * its byte arrays null, so callers can tell which source was used.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Configuracion;

public sealed record ConfiguracionEmpresa(
    string Rfc,
    CertificadoSello Certificado,
    CredencialesPac Pac,
    string DirectorioSalida,
    bool GuardarPreTimbre,
    bool EnProduccion,
    ReglasNegocioEmpresa Reglas);

public sealed record CertificadoSello(
    string RutaCer,
    string RutaKey,
    string RutaPfx,
    string PasswordKey,
    string PasswordPfx,
    byte[]? CerBytes = null,
    byte[]? KeyBytes = null)
{
    /// <summary>
    /// Rejects a blank path, but only rejects a null password, so an empty PFX password is
    /// accepted.
    /// </summary>
    public static CertificadoSello DesdeDisco(string rutaPfx, string passwordPfx)
    {
        if (string.IsNullOrWhiteSpace(rutaPfx))
            throw new ArgumentException("La ruta del PFX es obligatoria.", nameof(rutaPfx));
        if (passwordPfx is null)
            throw new ArgumentException("La contraseña del PFX es obligatoria.", nameof(passwordPfx));

        return new CertificadoSello("", "", rutaPfx, "", passwordPfx);
    }

    /// <summary>
    /// Both byte arrays must be non-null and non-empty. As in DesdeDisco, only a null password is
    /// rejected and an empty one passes.
    /// </summary>
    public static CertificadoSello DesdeBd(byte[] cer, byte[] key, string passwordKey)
    {
        if (cer is null || cer.Length == 0)
            throw new ArgumentException("Los bytes del .cer son obligatorios.", nameof(cer));
        if (key is null || key.Length == 0)
            throw new ArgumentException("Los bytes del .key son obligatorios.", nameof(key));
        if (passwordKey is null)
            throw new ArgumentException("La contraseña del .key es obligatoria.", nameof(passwordKey));

        return new CertificadoSello("", "", "", passwordKey, "", cer, key);
    }
}

public sealed record CredencialesPac(string Usuario, string Contrasena);

/// <summary>
/// OverrideSeveridad may be null, meaning no per-key severity overrides are supplied.
/// </summary>
public sealed record ReglasNegocioEmpresa(
    bool AgregarIvaCero,
    IReadOnlyDictionary<string, NivelSeveridad>? OverrideSeveridad);
