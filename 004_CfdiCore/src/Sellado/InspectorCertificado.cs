using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Cfdi.Core.Sellado;

/// <summary>
/// Helpers para extraer atributos del Subject DN de certificados X.509 del SAT
/// (CSD y FIEL/e.firma). Centraliza la detección de "OU=ADVANCED ELECTRONIC SIGNATURE"
/// y la captura del RFC del contribuyente.
/// </summary>
public static class InspectorCertificado
{
    /// <summary>Carga un X509Certificate2 desde la representación Base64 (DER).</summary>
    public static X509Certificate2 Cargar(string base64)
    {
        // Invalid Base64 throws FormatException from Convert. The certificate is not validated
        // beyond parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace(base64);
        byte[] bytes = Convert.FromBase64String(base64);
        return new X509Certificate2(bytes);
    }

    /// <summary>
    /// True si el Subject del certificado contiene la OU que marca a la e.firma del SAT.
    /// </summary>
    public static bool EsFiel(X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cert);
        // A null subject is treated as empty, so the result is simply false.
        string subject = cert.Subject ?? string.Empty;
        // This is a substring match, so the OU text may appear anywhere in the subject and case is
        // ignored.
        return subject.Contains("OU=ADVANCED ELECTRONIC SIGNATURE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extrae el RFC del Subject DN. Cubre las variantes (en orden de prioridad):
    /// "OID.2.5.4.45", "x500UniqueIdentifier", "serialNumber", "OU" cuando
    /// trae el formato RFC. Retorna null si no se encuentra.
    ///
    /// Formato esperado tras la etiqueta: "AAAA######XXX" (4 letras + 6 dígitos de fecha + 3 alfanum).
    /// El valor se toma hasta la siguiente coma y el RFC se busca dentro de él.
    /// </summary>
    public static string? RfcDelSubject(X509Certificate2 cert)
    {
        ArgumentNullException.ThrowIfNull(cert);
        string subject = cert.Subject ?? string.Empty;

        // The first prefix whose value holds an RFC wins, even if a later prefix also contains
        // one.
        foreach (string prefijo in PrefijosBusquedaRfc)
        {
            int idx = subject.IndexOf(prefijo, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;

            // Only the first occurrence of each prefix is examined. IndexOf is case-insensitive,
            // so "SERIALNUMBER=" also matches.
            int inicioValor = idx + prefijo.Length;
            // El valor termina en la siguiente coma.
            int finValor = subject.IndexOf(',', inicioValor);
            // When no comma follows, the value runs to the end of the subject.
            string crudo = finValor < 0 ? subject[inicioValor..] : subject[inicioValor..finValor];

            Match m = RfcRegex.Match(crudo);
            // The result is upper-cased because the regex ignores case. For example,
            // "abcd010101ab1" is returned as "ABCD010101AB1".
            if (m.Success) return m.Value.ToUpperInvariant();
        }

        return null;
    }

    /// <summary>
    /// This allows 3 or 4 leading letters, covering both 12- and 13-character RFCs. The word
    /// boundaries stop it matching inside longer alphanumeric runs.
    /// </summary>
    private static readonly Regex RfcRegex = new(@"\b([A-ZÑ&]{3,4}\d{6}[A-Z\d]{3})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // El orden importa: se usa el primer prefijo cuyo valor contenga un RFC.
    private static readonly string[] PrefijosBusquedaRfc = new[]
    {
        "OID.2.5.4.45=",
        "x500UniqueIdentifier=",
        "serialNumber=",
        "OU=",
    };
}
