using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cada Concepto.Descuento debe ser mayor o igual a cero. Un
/// descuento negativo típicamente indica un importe mal calculado
/// (Importe - ValorUnitario*Cantidad difiere del descuento) y el SAT
/// lo rechaza con 4644 a nivel Comprobante. Detectarlo localmente
/// reduce el round-trip al PAC.
///
/// Stage Precheck.
/// </summary>
public sealed class ReglaConceptoDescuentoNoNegativo : IReglaSat
{
    public string Codigo => "CFDI40-F-DES-003";
    public string Descripcion => "Concepto.Descuento debe ser mayor o igual a cero.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// This rule is skipped when there are no Conceptos; the Comprobante-level discount is checked
    /// by its own rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object?>>();

        // All Conceptos are checked before returning so every negative discount is listed with its
        // index.
        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            // Zero passes; only strictly negative discounts fail. This rule does not compare the
            // discount with Importe or ValorUnitario.
            if (concepto.Descuento < 0m)
            {
                // The description is inserted as is, so null prints as empty between the quotes.
                fallas.Add($"Concepto[{i}] '{concepto.Descripcion}': Descuento={concepto.Descuento} es negativo.");
                detalle.Add(new Dictionary<string, object?>
                {
                    ["indice"] = i,
                    ["descripcion"] = concepto.Descripcion,
                    ["descuento"] = concepto.Descuento,
                });
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con Descuento negativo: {string.Join(" | ", fallas)}",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@Descuento",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
            });
    }
}
