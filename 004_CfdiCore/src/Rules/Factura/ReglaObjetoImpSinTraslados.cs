using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-OBJ-002 — Un concepto con <c>ObjetoImp = "01"</c>
/// (<em>No objeto de impuesto</em>) o <c>"04"</c>
/// (<em>Sí objeto de impuesto y no</em>) NO puede traer impuestos
/// trasladados. La regla cubre el caso canónico:
/// "Si contiene el campo @ObjetoImp = (01, 04), no debe existir Traslado en el concepto."
///
/// <para>
/// La comparación es exacta contra <c>"01"</c> y <c>"04"</c>; claves fuera del catálogo
/// las rechaza la regla OBJ-001.
/// </para>
/// </summary>
public sealed class ReglaObjetoImpSinTraslados : IReglaSat
{
    private static readonly HashSet<string> ClavesSinDesglose = new(StringComparer.Ordinal)
    {
        "01", "04"
    };

    public string Codigo => "CFDI40-F-OBJ-002";
    public string Descripcion => "Conceptos con ObjetoImp '01' o '04' no pueden traer impuestos trasladados.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var c = factura.Conceptos[i];
            // A null ObjetoImp should simply miss here, because the ordinal set is only asked
            // whether it contains the key and null is not one of its members.
            if (!ClavesSinDesglose.Contains(c.ObjetoImp))
            {
                continue;
            }

            // Only traslados are forbidden for 01/04; retenciones on such a concepto are not
            // checked by this rule.
            if (c.ImpuestosTrasladados.Count > 0)
            {
                fallas.Add(
                    $"Concepto[{i}] '{c.Descripcion}': ObjetoImp='{c.ObjetoImp}' no admite desglose " +
                    $"pero trae {c.ImpuestosTrasladados.Count} traslado(s).");
                detalle.Add(new Dictionary<string, object>
                {
                    ["indice"] = i,
                    ["descripcion"] = c.Descripcion,
                    ["objetoImp"] = c.ObjetoImp,
                    ["cantidadTraslados"] = c.ImpuestosTrasladados.Count
                });
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} concepto(s) con ObjetoImp 01/04 que traen Traslados: "
                     + string.Join(" | ", fallas),
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Traslados",
            datos: new Dictionary<string, object>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle
            });
    }
}
