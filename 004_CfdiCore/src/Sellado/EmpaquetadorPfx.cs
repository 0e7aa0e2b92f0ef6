using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cfdi.Core.Sellado;

/// <summary>
/// Serializa un <see cref="X509Certificate2"/> con llave privada en PFX para
/// que se pueda rehidratar después con <see cref="CargadorCsd.Cargar(string, string)"/>.
///
/// La password aleatoria es del PFX de respaldo (no es la contraseña original
/// del CSD), por eso se regresa junto a los bytes.
/// </summary>
public static class EmpaquetadorPfx
{
    /// <summary>
    /// Returns a PFX together with the freshly generated password needed to open it; neither is
    /// useful without the other.
    /// </summary>
    public static (byte[] PfxBytes, string PasswordPfx) Empaquetar(X509Certificate2 conLlave)
    {
        ArgumentNullException.ThrowIfNull(conLlave);
        if (!conLlave.HasPrivateKey)
            throw new InvalidOperationException(
                "EmpaquetadorPfx requiere un X509Certificate2 con llave privada accesible.");

        // 24 random bytes encode to exactly 32 Base64 characters with no padding. The character
        // swaps make the password URL-safe.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // The export contains the private key, so the returned bytes are as sensitive as the key
        // itself.
        byte[] bytes = conLlave.Export(X509ContentType.Pfx, password);
        return (bytes, password);
    }
}
