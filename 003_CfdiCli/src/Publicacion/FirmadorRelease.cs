using System.Security.Cryptography;

using System.Text;

namespace Cfdi.Cli.Publicacion;

/// <summary>

/// Firma el manifest de un release del auto-update.

///

/// Modelo: un par RSA. La llave PRIVADA firma offline en la máquina del release y nunca se

/// versiona; la llave PÚBLICA se embebe en <c>Cfdi.Service</c> como recurso.

/// </summary>

public static class FirmadorRelease

{

    /// <summary>
    /// Key size used only when generating a pair; Firmar uses whatever size the imported key has.
    /// </summary>
    private const int TamanoLlaveBits = 2048;

    /// <summary>Genera el par de llaves (PKCS#8 / SubjectPublicKeyInfo PEM).</summary>

    public static (string privadaPem, string publicaPem) GenerarParClaves()

    {

        using var rsa = RSA.Create(TamanoLlaveBits);

        // Private key as PKCS#8 PEM and public key as SubjectPublicKeyInfo PEM; a verifier must
        // import the same formats.
        return (rsa.ExportPkcs8PrivateKeyPem(), rsa.ExportSubjectPublicKeyInfoPem());

    }

    /// <summary>

    /// Firma el JSON del manifest EXACTAMENTE como viaja (no se re-serializa: la firma cubre los

    /// BYTES UTF-8 del manifest tal cual).

    /// </summary>

    public static byte[] Firmar(string jsonManifiesto, string llavePrivadaPem)

    {

        ArgumentNullException.ThrowIfNull(jsonManifiesto);

        ArgumentException.ThrowIfNullOrWhiteSpace(llavePrivadaPem);

        using var rsa = RSA.Create();

        rsa.ImportFromPem(llavePrivadaPem);

        // The UTF-8 bytes of the string as given are signed. Any change in whitespace or key order
        // after signing invalidates the signature.
        var bytes = Encoding.UTF8.GetBytes(jsonManifiesto);

        // A verifier must use SHA-256 with PKCS#1 v1.5 padding, or the check fails.
        return rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    }

}
