/*
 * Scans every Concepto and collects each one whose Cantidad is below 0.000001. All offenders are
 * reported in a single failure whose message lists them and whose data holds one dictionary per
 * concept. If none fall short, the rule returns Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cada Concepto.Cantidad debe cumplir el mínimo del XSD del comprobante
/// (CFDI 4.0: <c>0.000001</c>, regla <c>pattern</c> 22,6). Cantidades
/// menores engañan a grid + PAC sin fallar localmente; mejor rechazar a
/// la entrada.
///
/// Stage Precheck.
/// </summary>
public sealed class ReglaCantidadConceptoMinima : IReglaSat
{
    /// <summary>
    /// This is the smallest positive value with six decimals, so zero and negative quantities fail
    /// as well.
    /// </summary>
    private const decimal CantidadMinima = 0.000001m;

    public string Codigo => "CFDI40-F-CANT-001";
    public string Descripcion => "La Cantidad de cada concepto debe ser >= 0.000001 (regla XSD CFDI 4.0).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// An invoice without Conceptos does not trigger this rule, so an empty list never fails here.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        // The two lists grow together: one holds the text for the message and the other holds the
        // structured details for datos.
        var detalle = new List<Dictionary<string, object?>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            // The comparison is strict. For example, 0.000001 passes while 0.0000005 fails.
            if (concepto.Cantidad < CantidadMinima)
            {
                fallas.Add($"Concepto[{i}] '{concepto.Descripcion}': Cantidad={concepto.Cantidad} es menor que el mínimo {CantidadMinima}.");
                detalle.Add(new Dictionary<string, object?>
                {
                    ["indice"] = i,
                    ["descripcion"] = concepto.Descripcion,
                    ["cantidad"] = concepto.Cantidad,
                    ["cantidadMinima"] = CantidadMinima,
                });
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con Cantidad por debajo del mínimo: {string.Join(" | ", fallas)}",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@Cantidad",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
                ["cantidadMinima"] = CantidadMinima,
            });
    }
}
