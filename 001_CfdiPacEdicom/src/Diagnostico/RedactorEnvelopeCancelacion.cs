using System.Security.Cryptography;
using System.Xml.Linq;

namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>El envelope redactado y la huella del PFX: los secretos no se guardan, ni en claro ni cifrados.</summary>
internal static class RedactorEnvelopeCancelacion
{
    /// <summary>Elementos del envelope cuyo contenido se reemplaza por la marca de redactado.</summary>
    static readonly string[] ElementosSecretos = ["password", "pfxPassword"];

    public const string MarcaRedactado = "[redactado]";

    /// <summary>Si el envelope no se puede parsear no se guarda: nunca se escribe sin redactar.</summary>
    public const string TextoNoParseable = "[envelope no parseable; omitido por seguridad]";

    /// <summary>
    /// Huella del PFX (SHA-256 en hexadecimal y tamaño): permite saber qué certificado se usó sin guardarlo.
    /// </summary>
    public static string HuellaPfx(byte[]? pfxBytes) =>
        $"sha256={Convert.ToHexString(SHA256.HashData(pfxBytes ?? [])).ToLowerInvariant()} bytes={pfxBytes?.Length ?? 0}";

    /// <summary>
    /// Parsea y reserializa el envelope, reemplazando las contraseñas por la marca de redactado y el
    /// contenido del pfx por su huella.
    /// </summary>
    public static string Redactar(string envelope, byte[]? pfxBytes)
    {
        XDocument doc;
        try
        {
            // Any parse failure returns the fixed marker, so unredacted text is never returned.
            doc = XDocument.Parse(envelope);
        }
        catch
        {
            return TextoNoParseable;
        }

        foreach (XElement e in doc.Descendants())
        {
            // Matching is by local name and is case-sensitive, so it works under any namespace
            // prefix, but "Password" would not match.
            if (ElementosSecretos.Contains(e.Name.LocalName, StringComparer.Ordinal))
            {
                e.Value = MarcaRedactado;
            }
            else if (e.Name.LocalName == "pfx")
            {
                // The pfx content is replaced by its hash and size, e.g. "[pfx sha256=…
                // bytes=2048]".
                e.Value = $"[pfx {HuellaPfx(pfxBytes)}]";
            }
        }

        return doc.ToString();
    }
}
