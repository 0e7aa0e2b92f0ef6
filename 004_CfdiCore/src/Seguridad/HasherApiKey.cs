using System.Security.Cryptography;
using System.Text;

namespace Cfdi.Core.Seguridad;

/// <summary>
/// Hash + salt + comparación de API keys.
/// </summary>
public static class HasherApiKey
{
    /// <summary>
    /// 32 bytes matches the SHA-256 output size, so PBKDF2 runs a single block.
    /// </summary>
    public const int LongitudHash = 32;     // SHA-256
    public const int LongitudSalt = 16;     // 128 bits
    /// <summary>
    /// Stored hashes must record their iteration count, since Verificar takes it explicitly and a
    /// different count never matches.
    /// </summary>
    public const int IteracionesDefault = 100_000;

    public static (byte[] Hash, byte[] Salt) Hashear(string keyPlana, int iteraciones = IteracionesDefault)
    {
        if (string.IsNullOrWhiteSpace(keyPlana)) throw new ArgumentException("Key vacía", nameof(keyPlana));

        // A new salt on every call means hashing the same key twice gives different results; store
        // the salt with the hash.
        byte[] salt = RandomNumberGenerator.GetBytes(LongitudSalt);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(keyPlana, salt, iteraciones, HashAlgorithmName.SHA256, LongitudHash);
        return (hash, salt);
    }

    /// <summary>
    /// Verifica una key contra su hash guardado. Comparación timing-safe.
    /// </summary>
    public static bool Verificar(string keyPlana, byte[] hashEsperado, byte[] salt, int iteraciones)
    {
        // Blank keys never verify, mirroring Hashear's refusal to hash them.
        if (string.IsNullOrWhiteSpace(keyPlana)) return false;
        byte[] candidato = Rfc2898DeriveBytes.Pbkdf2(keyPlana, salt, iteraciones, HashAlgorithmName.SHA256, LongitudHash);
        // FixedTimeEquals returns false when lengths differ, so a truncated stored hash simply
        // fails.
        return CryptographicOperations.FixedTimeEquals(candidato, hashEsperado);
    }

    /// <summary>Genera una key aleatoria de 24 bytes en Base64 URL-safe (32 caracteres).</summary>
    public static string GenerarKeyAleatoria()
    {
        // 24 is a multiple of 3, so the Base64 text is exactly 32 characters with no padding to
        // trim.
        Span<byte> bytes = stackalloc byte[24]; // 24 bytes -> 32 chars Base64
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes).Replace('/', '_').Replace('+', '-').TrimEnd('=');
    }
}
