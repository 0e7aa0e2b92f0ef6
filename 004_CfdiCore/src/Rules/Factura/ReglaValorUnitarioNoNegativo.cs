/*
 * Scans every concept of an invoice and collects each one whose ValorUnitario is zero or negative,
 * rather than stopping at the first. All offenders are folded into one failure with a combined
 * message and a per-concept detail list.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cada concepto debe tener ValorUnitario &gt; 0. CFDI 4.0 no admite precios unitarios en cero
/// ni negativos.
/// La validación corre sobre todos los nodos Concepto y verifica cada uno.
/// </summary>
public sealed class ReglaValorUnitarioNoNegativo : IReglaSat
{
    public string Codigo => "CFDI40-F-VU-001";
    public string Descripcion => "Concepto.ValorUnitario debe ser mayor que cero.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// An invoice with no concepts skips the rule, so Validar never runs on an empty list.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        // Two parallel lists are filled in the same order: readable lines for the message and
        // structured entries for the data.
        var fallas = new List<string>();
        var detallesFallas = new List<Dictionary<string, object?>>();

        for (var i = 0; i < f.Conceptos.Count; i++)
        {
            var c = f.Conceptos[i];
            // Example: values 10, 0 and -5 flag indices 1 and 2, giving a count of 2.
            if (c.ValorUnitario <= 0m)
            {
                fallas.Add($"Concepto[{i}] '{c.Descripcion}': ValorUnitario={c.ValorUnitario} debe ser mayor que cero.");
                detallesFallas.Add(new Dictionary<string, object?>
                {
                    ["indice"]        = i,
                    ["descripcion"]   = c.Descripcion,
                    ["valorUnitario"] = c.ValorUnitario
                });
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        // The XPath names the attribute generically rather than a specific concept, and the
        // indices of the failing concepts are in the data.
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} concepto(s) con ValorUnitario no positivo: {string.Join(" | ", fallas)}",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ValorUnitario",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"]         = detallesFallas
            });
    }
}
