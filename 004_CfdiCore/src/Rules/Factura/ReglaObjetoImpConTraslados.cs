/*
 * Flags concepts whose ObjetoImp is exactly "02" but which carry neither transferred nor withheld
 * taxes, and gathers every offender into one Fatal result. The AplicaA gate lets Validar assume a
 * non-null factura with concepts. Validar builds a message list and a matching detail list per
 * failing concept before it chooses Ok or Falla.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-OBJ-003 — Un concepto con <c>ObjetoImp = "02"</c> exige desglose de impuestos:
/// debe traer al menos un <c>ImpuestosTrasladados</c> o <c>ImpuestosRetenidos</c>. Sin esto, el
/// emisor declara que el concepto <em>sí</em> grava pero no detalla las contribuciones.
/// </summary>
public sealed class ReglaObjetoImpConTraslados : IReglaSat
{
    private const string ClaveObligaDesglose = "02";

    public string Codigo => "CFDI40-F-OBJ-003";
    public string Descripcion => "Conceptos con ObjetoImp '02' deben traer al menos un impuesto trasladado o retenido.";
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
            // The comparison is ordinal and exact, so "2", " 02" and a null key are all skipped.
            if (!string.Equals(c.ObjetoImp, ClaveObligaDesglose, StringComparison.Ordinal))
            {
                continue;
            }

            // Either kind of tax is enough. One transferred and zero withheld passes, while zero
            // of both fails.
            var sinImpuestos = c.ImpuestosTrasladados.Count == 0 && c.ImpuestosRetenidos.Count == 0;
            if (sinImpuestos)
            {
                fallas.Add(
                    $"Concepto[{i}] '{c.Descripcion}': ObjetoImp='02' obliga a desglose " +
                    $"pero no trae impuestos trasladados ni retenidos.");
                // ObjetoImp needs no null fallback here, because reaching this point means it
                // equals "02".
                detalle.Add(new Dictionary<string, object>
                {
                    ["indice"] = i,
                    ["descripcion"] = c.Descripcion,
                    ["objetoImp"] = c.ObjetoImp
                });
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Example: three offending concepts give cantidadFallas 3 and a message with three entries
        // joined by ' | '.
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} concepto(s) con ObjetoImp='02' sin desglose de impuestos: "
                     + string.Join(" | ", fallas),
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos",
            datos: new Dictionary<string, object>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle
            });
    }
}
