using System.Text.RegularExpressions;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Helpers de validación de formato RFC + constantes de los RFC genéricos SAT.
/// </summary>
public static partial class FormatosRfc
{
    public const string GenericoNacional = "XAXX010101000";
    public const string GenericoExtranjero = "XEXX010101000";

    /// <summary>Persona física 13 chars + Sociedad 12 chars. Letras Mayúsc + dígitos + Ñ/&amp;.</summary>
    [GeneratedRegex(@"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$", RegexOptions.CultureInvariant)]
    private static partial Regex FormatoRfc();

    /// <summary>
    /// Generic RFCs are accepted before the length check. Otherwise only 12 characters (with a
    /// 3-letter prefix) or 13 characters (with a 4-letter prefix) can match the pattern.
    /// </summary>
    public static bool EsValido(string? rfc)
    {
        if (string.IsNullOrWhiteSpace(rfc)) return false;
        if (rfc == GenericoNacional || rfc == GenericoExtranjero) return true;
        if (rfc.Length != 12 && rfc.Length != 13) return false;
        return FormatoRfc().IsMatch(rfc);
    }
}
