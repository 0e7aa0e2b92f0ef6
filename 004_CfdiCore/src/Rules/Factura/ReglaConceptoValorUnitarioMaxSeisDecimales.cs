/*
 * Reports invoice concepts whose ValorUnitario has more decimal places than the XSD allows, which
 * is six. The rule applies to any invoice with at least one concept. Validar measures each unit
 * value with DecimalScale.ScaleSignificativo, collects one message and one detail dictionary per
 * offending concept, and returns a single fatal result that covers all of them.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaConceptoValorUnitarioMaxSeisDecimales : IReglaSat
{
    /// <summary>
    /// Used as the comparison limit and copied into the message, the per-concept details and the
    /// top-level details.
    /// </summary>
    private const int MaxDecimalesXsd = 6; // XSD t_Importe fractionDigits

    public string Codigo => "CFDI40-F-CONC-VU-001";
    public string Descripcion => "Concepto.ValorUnitario no debe exceder los 6 decimales del XSD t_Importe.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Requiring at least one concept keeps rule runs from producing a trivial Ok for invoices with
    /// no concepts.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var detalles = new List<Dictionary<string, object?>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            // The decimal count comes from the shared helper, which other decimal rules also use,
            // so all of them count decimals the same way.
            var scale = DecimalScale.ScaleSignificativo(concepto.ValorUnitario);
            // Exactly six decimals passes; seven or more fails.
            if (scale > MaxDecimalesXsd)
            {
                fallas.Add(
                    $"Concepto[{i}] '{concepto.Descripcion}': ValorUnitario={concepto.ValorUnitario} tiene {scale} decimales " +
                    $"(XSD t_Importe permite ≤ {MaxDecimalesXsd}).");
                detalles.Add(new Dictionary<string, object?>
                {
                    ["indice"] = i,
                    ["descripcion"] = concepto.Descripcion,
                    ["valorUnitario"] = concepto.ValorUnitario,
                    ["decimales"] = scale,
                    ["maxDecimales"] = MaxDecimalesXsd,
                });
            }
        }

        // When no concept fails, only the rule code is reported.
        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con ValorUnitario que excede los 6 decimales: "
                + string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ValorUnitario",
            new Dictionary<string, object?>
            {
                ["maxDecimales"] = MaxDecimalesXsd,
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalles,
            });
    }
}
