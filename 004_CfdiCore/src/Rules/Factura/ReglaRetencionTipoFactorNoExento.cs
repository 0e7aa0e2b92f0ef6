/*
 * Flags withholdings on a factura's concepts whose TipoFactor is anything other than exactly
 * "Tasa" or "Cuota", which covers "Exento", other casings and null. It walks every concept and
 * withholding in order and collects one entry per offending line, holding its indices, tax key and
 * factor. It returns one Fatal result, or Ok when nothing was found. Validar relies on AplicaA
 * having confirmed the factura exists.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// SAT CFDI40116: <c>Retencion.TipoFactor</c> ∈ {Tasa, Cuota}. Nunca <c>Exento</c> (las
/// retenciones no aplican al régimen Exento — a diferencia de traslados).
/// </summary>
public sealed class ReglaRetencionTipoFactorNoExento : IReglaSat
{
    /// <summary>
    /// Ordinal comparison makes the check case-sensitive: "tasa" or "TASA" fails just like
    /// "Exento", and a null TipoFactor is not in the set either.
    /// </summary>
    private static readonly HashSet<string> ValoresPermitidos =
        new(StringComparer.Ordinal) { "Tasa", "Cuota" };

    public string Codigo => "CFDI40-F-RET-004";

    public string Descripcion => "Retencion.TipoFactor ∈ {Tasa, Cuota} (Exento no aplica a retenciones).";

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
                if (!ValoresPermitidos.Contains(r.TipoFactor))
                {
                    fallas.Add(new Dictionary<string, object?>
                    {
                        ["indiceConcepto"] = i,
                        ["indiceRetencion"] = j,
                        ["impuesto"] = r.Clave,
                        ["tipoFactor"] = r.TipoFactor,
                    });
                }
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The doubled braces in the interpolated string emit literal braces, so the message reads
        // "{Tasa, Cuota}".
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} Retencion(es) con TipoFactor fuera de {{Tasa, Cuota}}.",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion/@TipoFactor",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas,
            });
    }
}
