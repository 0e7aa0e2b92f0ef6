// Stand-in for RSA.ImportEncryptedPkcs8PrivateKey, which net48 lacks: BouncyCastle decrypts the
// PKCS#8 EncryptedPrivateKeyInfo and the RSA key is imported from its parameters.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

public static class RsaCompat
{
    public static void ImportEncryptedPkcs8PrivateKey(this RSA rsa, string password, byte[] source, out int bytesRead)
    {
        RsaPrivateCrtKeyParameters llave;
        try
        {
            llave = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.DecryptKey(password.ToCharArray(), source);
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("No se pudo descifrar la llave PKCS#8.", ex);
        }
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters(llave));
        bytesRead = source.Length;
    }
}
