using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-EMI-001: Emisor.Nombre debe ser NO vacío y mayúsculas latinas + Ñ + ampersand + dígitos + puntuación,
/// sin acentos. Spec SAT: "Uppercase, sin acentos, con Ñ, puede contener &amp; . , - / ( ) y dígitos. No vacío."
/// </summary>
public sealed partial class ReglaEmisorNombre : IReglaSat
{
    public string Codigo => "CFDI40-F-EMI-001";
    public string Descripcion => "Emisor.Nombre debe ser no vacío y mayúsculas latinas + Ñ + ampersand + dígitos + puntuación, sin acentos.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var nombre = f.Emisor.Nombre ?? string.Empty;

        // Whitespace-only names are rejected here as empty, even though the space is an allowed
        // character in the pattern.
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                "Emisor.Nombre vacío. CFDI 4.0 lo exige como obligatorio.",
                "/cfdi:Comprobante/cfdi:Emisor/@Nombre",
                new Dictionary<string, object?>
                {
                    ["rfcEmisor"] = f.Emisor.Rfc ?? string.Empty,
                    ["nombre"] = nombre,
                });
        }

        // Fast path: when the whole name matches, the per-character scan below never runs.
        if (NombreUppercase().IsMatch(nombre))
            return ResultadoRegla.Ok(Codigo);

        // Encontramos el primer carácter ofensivo para dar una pista concreta al usuario.
        var loc = -1;
        char ofensor = '\0';
        // Each character is tested alone against the full anchored pattern, so a one-character
        // string passes only if that character is in the class. A name of only allowed characters
        // never reaches here, so loc and ofensor are always set.
        for (var i = 0; i < nombre.Length; i++)
        {
            if (!NombreUppercase().IsMatch(nombre[i].ToString()))
            {
                loc = i;
                ofensor = nombre[i];
                break;
            }
        }

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Emisor.Nombre '{Truncar(nombre)}' contiene caracteres no permitidos por SAT " +
            $"(solo mayúsculas A-Z, Ñ, dígitos, & . , - / ( ) y espacio). " +
            $"Primer carácter inválido: '{ofensor}' en posición {loc}.",
            "/cfdi:Comprobante/cfdi:Emisor/@Nombre",
            new Dictionary<string, object?>
            {
                ["rfcEmisor"] = f.Emisor.Rfc ?? string.Empty,
                ["nombre"] = Truncar(nombre),
                ["caracterInvalido"] = ofensor.ToString(),
                ["posicion"] = loc,
            });
    }

    /// <summary>
    /// Example: a 100-character name becomes its first 80 characters plus "...", so messages and
    /// context stay bounded.
    /// </summary>
    private static string Truncar(string s, int max = 80) =>
        s.Length <= max ? s : s[..max] + "...";

    /// <summary>
    /// Patrón compilado por el source generator de regex (.NET 7+). Cacheable y zero-alloc en runtime.
    /// Equivalente al regex literal: ^[A-ZÑ&amp;0-9.,\-/() ]+$
    /// </summary>
    [GeneratedRegex(@"^[A-ZÑ&0-9.,\-/() ]+$")]
    private static partial Regex NombreUppercase();
}
