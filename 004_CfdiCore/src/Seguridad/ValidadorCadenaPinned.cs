using System.Security.Cryptography.X509Certificates;

namespace Cfdi.Core.Seguridad;

/// <summary>
/// Valida la cadena X.509 del leaf devuelto por el servidor contra un
/// certificado raíz dado, ignorando la cadena TLS del sistema operativo.
/// Cualquier entidad con una CA comprometida podría emitir un cert válido para
/// <c>websiteqr.sat.gob.mx</c>/<c>cancela.sat.gob.mx</c> y <c>HttpClient</c>
/// del OS lo aceptaría. Con este validador, la cadena tiene que terminar
/// exactamente en la raíz indicada.
/// </summary>
public static class ValidadorCadenaPinned
{
    /// <summary>
    /// Devuelve true si el certificado coincide con el host esperado y su
    /// cadena termina en el certificado dado como raíz, sin revocación online
    /// (no contactamos OCSP/CRL).
    /// </summary>
    public static bool ValidarContraRaiz(X509Certificate2? leaf, X509Certificate2 raiz, string hostEsperado)
    {
        // A null leaf means the server presented no usable certificate, which is always rejected.
        if (leaf is null) return false;
        if (string.IsNullOrWhiteSpace(hostEsperado)) return false;

        // 1) El cert tiene que ser para el host al que nos conectamos. Si nos
        // llega un cert válido para cualquier otro host (MITM ordinario), fallamos.
        if (!leaf.MatchesHostname(hostEsperado, allowWildcards: true)) return false;

        // The chain is disposed per call. The root is shared and owned by the caller.
        using var chain = new X509Chain();
        // CustomRootTrust ignores the machine's trusted roots, so only chains ending at raiz
        // build.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(raiz);
        // Revocation is not checked, so a revoked but unexpired leaf still passes.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Sin VerifyFlags adicionales: la cadena debe llegar exactamente al
        // CustomTrustStore.

        return chain.Build(leaf);
    }
}
