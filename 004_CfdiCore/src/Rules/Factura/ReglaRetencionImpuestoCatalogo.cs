/*
 * Verifies that the tax key of each withholding on a factura's concepts exists in the tax catalog
 * injected at construction. Every absent key is reported in one Fatal result. AplicaA limits the
 * rule to facturas with at least one concept carrying withholdings, so Validar can assume
 * ctx.Factura is set. Only concept-level withholdings are walked; header withholdings are not
 * consulted.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// SAT CFDI40130: cada <c>Retencion.Impuesto</c> de los conceptos debe existir en <c>c_Impuesto</c>.
/// </summary>
public sealed class ReglaRetencionImpuestoCatalogo : IReglaSat
{
    private readonly ICatalogoImpuesto _catalogo;

    /// <summary>
    /// A null catalog throws ArgumentNullException here, so every Existe call in Validar has a
    /// catalog to ask.
    /// </summary>
    public ReglaRetencionImpuestoCatalogo(ICatalogoImpuesto catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-RET-003";

    public string Descripcion => "Retencion.Impuesto ∈ c_Impuesto (001/002/003).";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura)
        {
            return false;
        }

        return ctx.Factura is not null
            && ctx.Factura.Conceptos.Any(c => c.ImpuestosRetenidos.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<Dictionary<string, object?>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            for (var j = 0; j < concepto.ImpuestosRetenidos.Count; j++)
            {
                var r = concepto.ImpuestosRetenidos[j];
                // Membership is decided entirely by the catalog's Existe, including how it treats
                // a null, padded or differently cased Clave.
                if (!_catalogo.Existe(r.Clave))
                {
                    fallas.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["indiceRetencion"] = j,
                        ["claveImpuesto"] = r.Clave,
                    });
                }
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Only the count goes into the message; the offending keys with their concept and
        // withholding indices are in datos under fallas.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} Retencion(es) con Impuesto fuera de c_Impuesto.",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion/@Impuesto",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas,
            });
    }
}
