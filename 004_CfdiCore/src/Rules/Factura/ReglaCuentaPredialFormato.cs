/*
 * Validates each concept's CuentaPredial against the XSD pattern of 1 to 150 ASCII letters or
 * digits. AplicaA runs the rule only when some concept has a non-empty value. Validar skips empty
 * values, gathers a detail entry for every mismatch, and returns one fatal result that lists them
 * all.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed partial class ReglaCuentaPredialFormato : IReglaSat
{
    /// <summary>
    /// Only used in the message and details; the regex repeats 150 as a literal, so the two must be
    /// changed together.
    /// </summary>
    private const int MaxLength = 150;

    /// <summary>
    /// Anchored, so one bad character anywhere fails. For example "12-34" fails on '-', and a
    /// 151-character string fails on length.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-zA-Z]{1,150}$", RegexOptions.CultureInvariant)]
    private static partial Regex PatronXsd();

    public string Codigo => "CFDI40-F-CP-001";
    public string Descripcion => "Concepto.CuentaPredial.Numero debe ser 1..150 chars alfanuméricos (XSD t_NumeroPredial).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is { Conceptos: var cs }
           && cs.Any(c => !string.IsNullOrEmpty(c.CuentaPredial));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<Dictionary<string, object?>>();
        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var v = factura.Conceptos[i].CuentaPredial;
            // Null or empty values are skipped, so the lower bound of 1 is never reached by the
            // pattern here.
            if (string.IsNullOrEmpty(v)) continue;
            if (!PatronXsd().IsMatch(v))
            {
                // Each entry records the concept index, the raw value and its length, so oversized
                // and badly formed values can be told apart.
                fallas.Add(new Dictionary<string, object?>
                {
                    ["indiceConcepto"] = i,
                    ["cuentaPredial"] = v,
                    ["length"] = v.Length,
                });
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        // The message gives only the count; the specific values are in the details.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} CuentaPredial(es) que no cumplen XSD t_NumeroPredial " +
                $"(1..{MaxLength} alfanum).",
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:CuentaPredial/@Numero",
            new Dictionary<string, object?>
            {
                ["maxLength"] = MaxLength,
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas,
            });
    }
}
