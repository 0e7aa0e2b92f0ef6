/*
 * Checks each invoice concept's NumeroIdentificacion and reports every concept whose value is
 * blank after whitespace is normalized, longer than 100 characters, or contains '|'. AplicaA runs
 * the rule only when at least one concept has a non-empty value. Validar walks the concepts in
 * order, records at most one reason per concept, and collects the failures into a single fatal
 * result with per-concept details.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed partial class ReglaConceptoNumeroIdentificacion : IReglaSat
{
    /// <summary>
    /// Matches one or more whitespace characters, so each run can be replaced by a single space
    /// before the length is measured.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpaceRun();

    public string Codigo => "CFDI40-F-NOID-001";
    public string Descripcion => "Concepto.NumeroIdentificacion debe tener length 1-100 (post collapse) y no contener '|'.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Validar dereferences ctx.Factura without checking it, so it relies on this check passing
    /// first.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is { } f
           && f.Conceptos.Any(c => !string.IsNullOrEmpty(c.NumeroIdentificacion));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var detalles = new List<Dictionary<string, object?>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var c = factura.Conceptos[i];
            // Null or empty values are skipped here; a whitespace-only value is not skipped and
            // fails below.
            if (string.IsNullOrEmpty(c.NumeroIdentificacion)) continue;

            var original = c.NumeroIdentificacion!;
            var trimmeado = original.Trim();
            // Example: "  AB\t\t  CD " trims to "AB\t\t  CD" and collapses to "AB CD", so 5
            // characters are counted.
            var collapsed = WhiteSpaceRun().Replace(trimmeado, " ");

            string? razon = null;
            // The checks are exclusive and the first match wins, so a 120-character value that
            // also contains '|' reports only the length.
            if (collapsed.Length == 0) razon = "vacío después de collapse whitespace";
            else if (collapsed.Length > 100) razon = $"length {collapsed.Length} excede límite 100";
            else if (original.Contains('|')) razon = "contiene carácter '|' (prohibido por t_NoIdentificacion)";

            if (razon is not null)
            {
                // The message and details show the original value, cut to 80 characters, not the
                // collapsed one.
                fallas.Add($"Concepto[{i}] NumeroIdentificacion='{Truncar(original)}': {razon}");
                detalles.Add(new Dictionary<string, object?>
                {
                    ["indiceConcepto"] = i,
                    ["descripcion"] = c.Descripcion,
                    ["valor"] = Truncar(original),
                    ["problema"] = razon,
                });
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con NumeroIdentificacion inválido: " + string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@NoIdentificacion",
            new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalles,
            });
    }

    /// <summary>
    /// Returns the string unchanged up to max characters; otherwise the first max characters plus
    /// "...", so 81 characters become 83.
    /// </summary>
    private static string Truncar(string s, int max = 80)
        => s.Length <= max ? s : s[..max] + "...";
}
