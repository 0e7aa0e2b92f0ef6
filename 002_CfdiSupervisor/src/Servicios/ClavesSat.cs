using System;
using System.Text.RegularExpressions;
using Cfdi.Core.Catalogos;

namespace Cfdi.Supervisor.Servicios;

/// <summary>Presentación de las claves del SAT tal como las exige el catálogo de CFDI 4.0.</summary>
/// <remarks>
/// <para>
/// El RFC se guarda sin guiones y se presenta separado en <c>&lt;nombre 3-4&gt;-&lt;fecha 6&gt;-&lt;homoclave&gt;</c>;
/// si no trae homoclave se muestran sólo nombre y fecha.
/// </para>
/// <para>
/// Los regímenes, usos y formas de pago se resuelven contra los catálogos de CFDI 4.0 y se muestran con su descripción;
/// el método de pago sólo admite dos valores y no necesita catálogo.
/// </para>
/// </remarks>
internal static class ClavesSat
{
    /// <summary>RFC sin guiones: nombre, fecha y homoclave. La homoclave puede faltar.</summary>
    private static readonly Regex PatronRfc = new("^([A-ZÑ&]{3,4})(\\d{6})([A-Z0-9]{0,3})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Catalogues are built on first use only, so a caller that never asks for a description never
    /// loads them.
    /// </summary>
    private static readonly Lazy<CatalogoRegimenFiscal> Regimenes = new(() => new CatalogoRegimenFiscal());
    private static readonly Lazy<CatalogoUsoCfdi> Usos = new(() => new CatalogoUsoCfdi());
    private static readonly Lazy<CatalogoFormaPago> Formas = new(() => new CatalogoFormaPago());

    internal static string Rfc(string? rfc)
    {
        // Spaces are removed anywhere, not only at the ends, and the result is upper-cased so the
        // pattern's capital classes match.
        var limpio = (rfc ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
        if (limpio.Length == 0)
        {
            return string.Empty;
        }
        var partes = PatronRfc.Match(limpio);
        if (!partes.Success)
        {
            // Un RFC que no cumple el patrón se muestra tal cual llega.
            return limpio;
        }
        var homoclave = partes.Groups[3].Value;
        // Example: "XAXX010101000" gives "XAXX-010101-000"; "XAX010101" with no homoclave gives
        // "XAX-010101".
        return homoclave.Length == 0
            ? $"{partes.Groups[1].Value}-{partes.Groups[2].Value}"
            : $"{partes.Groups[1].Value}-{partes.Groups[2].Value}-{homoclave}";
    }

    internal static string RegimenFiscal(string? clave) => Describir(clave, c => Regimenes.Value.Descripcion(c));
    internal static string UsoCfdi(string? clave) => Describir(clave, c => Usos.Value.Descripcion(c));
    internal static string FormaPago(string? clave) => Describir(clave, c => Formas.Value.Descripcion(c));

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so "pue" is shown without a
    /// description.
    /// </summary>
    internal static string MetodoPago(string? clave) => Describir(clave, c => c switch
    {
        "PUE" => "Pago en una sola exhibición",
        "PPD" => "Pago en parcialidades o diferido",
        _ => null,
    });

    /// <summary>
    /// Empty or blank keys give an empty string; a key with no description is shown bare, e.g. "G03
    /// — &lt;description&gt;" versus "ZZZ".
    /// </summary>
    private static string Describir(string? clave, Func<string, string?> descripcion)
    {
        var limpia = (clave ?? string.Empty).Trim();
        if (limpia.Length == 0)
        {
            return string.Empty;
        }
        var texto = descripcion(limpia);
        return string.IsNullOrWhiteSpace(texto) ? limpia : $"{limpia} — {texto}";
    }
}
