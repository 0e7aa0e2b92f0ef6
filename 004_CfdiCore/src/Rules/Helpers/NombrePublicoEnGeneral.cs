/*
 * Tells whether a receiver name reads "PUBLICO EN GENERAL" after trimming outer whitespace,
 * removing accent marks and ignoring case. " Público en General " qualifies, while null, blank
 * names, or names with doubled inner spaces do not.
 */
using System.Text;

namespace Cfdi.Core.Rules.Helpers;

/// <summary>
/// Valida Nombre del receptor = «PUBLICO EN GENERAL» (sin distinguir mayúsculas ni tildes; ignora espacios extremos).
/// </summary>
internal static class NombrePublicoEnGeneral
{
    private const string Esperado = "PUBLICO EN GENERAL";

    public static bool Es(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return false;

        var normalizado = QuitarDiacriticos(nombre.Trim());
        return string.Equals(normalizado, Esperado, StringComparison.OrdinalIgnoreCase);
    }

    private static string QuitarDiacriticos(string texto)
    {
        // FormD splits an accented letter into its base letter plus a combining mark. Dropping the
        // NonSpacingMark characters turns "ú" into "u", and FormC then recomposes what is left.
        var desc = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(desc.Length);
        foreach (var ch in desc)
        {
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
            if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
