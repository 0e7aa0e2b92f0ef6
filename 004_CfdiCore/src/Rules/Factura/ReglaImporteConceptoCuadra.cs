/*
 * Checks that each concept's Importe equals Cantidad times ValorUnitario, using
 * ToleranciaDecimal.AproximadamenteIgual instead of exact equality. Every concept is checked, so
 * one result can report several mismatches. These come as a text list joined with " | " for the
 * message and a parallel list of dictionaries under "fallas" that holds the index, inputs,
 * declared and computed amounts and the absolute gap.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-002: para cada Concepto, Importe debe igualar Cantidad × ValorUnitario con tolerancia ±0.01.
/// </summary>
public sealed class ReglaImporteConceptoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-002";
    public string Descripcion => "El Importe de cada Concepto debe igualar Cantidad × ValorUnitario (tolerancia ±0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// An invoice with no concepts skips the rule, since there is nothing to compare.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object?>>();

        for (var i = 0; i < f.Conceptos.Count; i++)
        {
            var c = f.Conceptos[i];
            // The product keeps full decimal precision with no rounding: for example 3 × 10.50 =
            // 31.50, and a declared 32.00 would then report a difference of 0.5000.
            var esperado = c.Cantidad * c.ValorUnitario;
            if (!ToleranciaDecimal.AproximadamenteIgual(c.Importe, esperado))
            {
                var diff = Math.Abs(c.Importe - esperado);
                fallas.Add(
                    $"Concepto[{i}] '{c.Descripcion}': Importe={c.Importe} no coincide con " +
                    $"{c.Cantidad} × {c.ValorUnitario} = {esperado} (diferencia {diff:F4}).");
                detalle.Add(new Dictionary<string, object?>
                {
                    ["indice"] = i,
                    ["descripcion"] = c.Descripcion,
                    ["cantidad"] = c.Cantidad,
                    ["valorUnitario"] = c.ValorUnitario,
                    ["importeDeclarado"] = c.Importe,
                    ["importeCalculado"] = esperado,
                    ["diferencia"] = diff,
                });
            }
        }

        // Texts and detail entries are appended together, so fallas.Count also equals the number
        // of detail dictionaries.
        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con Importe ≠ Cantidad × ValorUnitario: " +
            string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@Importe",
            new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
            });
    }
}
