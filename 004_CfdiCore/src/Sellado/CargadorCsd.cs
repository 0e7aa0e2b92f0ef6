using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cfdi.Core.Sellado;

/// <summary>
/// Carga un X509Certificate2 con llave privada a partir de un PFX o de la
/// combinación .cer + .key (PKCS#8 encriptado). Usado por <see cref="SelladorNativo"/>.
/// </summary>
public static class CargadorCsd
{
    /// <summary>
    /// Carga un PFX y valida que traiga llave privada RSA. El
    /// <c>X509KeyStorageFlags.EphemeralKeySet</c> evita escribir la llave al
    /// store del sistema.
    /// </summary>
    public static X509Certificate2 Cargar(string rutaPfx, string passwordPfx)
    {
        // Blank or whitespace paths fail here with ArgumentException, before any file access, so
        // the caller sees a clear argument error.
        if (string.IsNullOrWhiteSpace(rutaPfx))
            throw new ArgumentException("La ruta del PFX es obligatoria.", nameof(rutaPfx));
        // Only null is rejected. An empty password is allowed and passed through to the PFX
        // reader.
        if (passwordPfx is null)
            throw new ArgumentException("La contraseña del PFX es obligatoria.", nameof(passwordPfx));
        // Checking first gives a "file missing" message instead of a generic cryptographic error
        // from the constructor.
        if (!File.Exists(rutaPfx))
            throw new InvalidOperationException($"No existe el archivo PFX '{rutaPfx}'.");

        X509Certificate2 cert;
        try
        {
            // EphemeralKeySet keeps the private key in memory only. The returned certificate must
            // be disposed by the caller to release it.
            cert = new X509Certificate2(
                rutaPfx,
                passwordPfx,
                X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException($"No se pudo abrir el PFX '{rutaPfx}'. ¿Contraseña incorrecta o archivo corrupto?", ex);
        }

        // Every failure path after construction disposes the certificate, because the caller never
        // receives it.
        if (!cert.HasPrivateKey)
        {
            cert.Dispose();
            throw new InvalidOperationException($"El PFX '{rutaPfx}' no contiene llave privada.");
        }

        // Validamos que sea RSA y no otra cosa. CFDI solo admite RSA en el Sello.
        using (RSA? rsa = cert.GetRSAPrivateKey())
        {
            // GetRSAPrivateKey returns null for non-RSA keys such as ECDSA. The temporary RSA
            // handle is disposed either way; only the certificate is returned.
            if (rsa is null)
            {
                cert.Dispose();
                throw new InvalidOperationException(
                    $"El PFX '{rutaPfx}' no contiene una llave RSA privada; solo se soportan CSDs RSA.");
            }
        }

        return cert;
    }

    /// <summary>
    /// Carga un certificado .cer (DER) + llave privada .key (PKCS#8 ENCRYPTED)
    /// y construye el X509Certificate2 con llave adjunta usando
    /// CopyWithPrivateKey.
    ///
    /// La .key del SAT viene tradicionalmente en formato PKCS#8 EncryptedPrivateKeyInfo
    /// y se desencripta con la contraseña del CSD.
    /// </summary>
    public static X509Certificate2 Cargar(byte[] cerBytes, byte[] keyBytes, string passwordKey)
    {
        // Null and empty arrays are both rejected, so an empty .cer or .key never reaches the
        // parsers.
        if (cerBytes is null || cerBytes.Length == 0)
            throw new ArgumentException("Los bytes del .cer son obligatorios.", nameof(cerBytes));
        if (keyBytes is null || keyBytes.Length == 0)
            throw new ArgumentException("Los bytes del .key son obligatorios.", nameof(keyBytes));
        if (passwordKey is null)
            throw new ArgumentException("La contraseña del .key es obligatoria.", nameof(passwordKey));

        // 1) Cargar el .cer (sin llave adjunta).
        X509Certificate2? certPublico = null;
        // Both are declared outside the try so the finally can dispose whatever was created before
        // a failure.
        RSA? rsaPrivada = null;
        try
        {
            try
            {
                // This expects the bare certificate with no key. The key comes only from the .key
                // bytes below.
                certPublico = new X509Certificate2(cerBytes);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException(
                    "No se pudo parsear los bytes del .cer como un certificado X.509 (DER).", ex);
            }

            // 2) Importar la llave privada encriptada desde los bytes del .key.
            rsaPrivada = RSA.Create();
            try
            {
                // The bytes-read count is discarded, so trailing data after the PKCS#8 structure
                // is not inspected.
                rsaPrivada.ImportEncryptedPkcs8PrivateKey(passwordKey, keyBytes, out _);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException(
                    "No se pudo desencriptar la llave PKCS#8. ¿Contraseña incorrecta o bytes del .key corruptos?", ex);
            }

            // 3) Combinar.
            X509Certificate2 conLlave;
            try
            {
                // CopyWithPrivateKey returns a new instance that owns its own key reference, which
                // is why certPublico and rsaPrivada can be disposed in the finally.
                conLlave = certPublico.CopyWithPrivateKey(rsaPrivada);
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException(
                    "El .cer y el .key no corresponden al mismo par de llaves RSA (CopyWithPrivateKey rechazó la combinación).", ex);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException(
                    "El .cer y el .key no corresponden al mismo par de llaves RSA (CopyWithPrivateKey rechazó la combinación).", ex);
            }

            // The finally still disposes the intermediates here; only conLlave needs explicit
            // disposal before throwing.
            if (!conLlave.HasPrivateKey)
            {
                conLlave.Dispose();
                throw new InvalidOperationException(
                    "El certificado resultante tras combinar .cer + .key no expone llave privada.");
            }

            // Ownership of conLlave passes to the caller. The finally disposes only the inputs
            // used to build it.
            return conLlave;
        }
        finally
        {
            certPublico?.Dispose();
            rsaPrivada?.Dispose();
        }
    }

    /// <summary>
    /// Extrae el No. de Certificado en el formato usado por SAT y los clientes
    /// ERP: el SerialNumber del cert es hex (sin "0x"); si tiene longitud impar
    /// le agregamos un 0 al inicio antes de convertir a bytes ASCII.
    /// </summary>
    public static string ExtraerNoCertificadoSat(X509Certificate2 cert)
    {
        // The returned value is the text written to the NoCertificado attribute.
        ArgumentNullException.ThrowIfNull(cert);

        string serial = cert.SerialNumber;
        // Without a serial there is nothing to convert, so this fails early rather than producing
        // an empty NoCertificado.
        if (string.IsNullOrWhiteSpace(serial))
            throw new InvalidOperationException("El certificado no tiene SerialNumber.");

        // Si el SerialNumber trae el prefijo "0x", se descarta.
        if (serial.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            serial = serial[2..];

        // Si el hex tiene longitud impar se rellena al inicio
        // para que Convert.FromHexString no lance.
        if ((serial.Length & 1) != 0)
            serial = "0" + serial;

        // Example: serial "3030" becomes bytes 0x30 0x30, which read as ASCII "00". An odd-length
        // "303" is first padded to "0303".
        byte[] bytes = Convert.FromHexString(serial);

        // Los bytes del serial del SAT son los caracteres ASCII del número de certificado.
        return System.Text.Encoding.ASCII.GetString(bytes);
    }
}
