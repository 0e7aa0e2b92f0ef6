using System.Linq;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-RET-008 — En la cabecera <c>Comprobante.Impuestos.Retenidos</c>, cada
/// impuesto agregado sólo puede aparecer UNA vez. Si un
/// mismo impuesto se ve dos o más veces, debe consolidarse en un único registro cuyo
/// <c>Importe</c> sea la suma de los importes individuales.
///
/// <para>
/// Sin esta regla el comprobante podría llegar al SAT con dos <c>&lt;cfdi:Retencion Impuesto="002" .../&gt;</c>
/// bajo el mismo cabecero.
/// </para>
///
/// <para>
/// Severidad <strong>Fatal</strong>: comprobante inválido si se viola.
/// </para>
/// </summary>
public sealed class ReglaRetencionesAgregadasUnicas : IReglaSat
{
    public string Codigo => "CFDI40-F-RET-008";
    public string Descripcion => "Comprobante.Impuestos.Retenidos único por Impuesto (Clave).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Impuestos.Retenidos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // GroupBy uses the default equality for Clave, so keys differing only in case or spacing
        // are not duplicates.
        var duplicados = ctx.Factura!.Impuestos.Retenidos
            .GroupBy(r => r.Clave)
            .FirstOrDefault(g => g.Count() > 1);

        // The rule only detects duplicates; it never consolidates them or checks that amounts sum.
        if (duplicados is not null)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Retención agregada duplicada para el Impuesto={duplicados.Key}: " +
                $"aparece {duplicados.Count()} veces. Debe consolidarse en un solo registro.",
                xpath: "/cfdi:Comprobante/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion",
                datos: new Dictionary<string, object>
                {
                    ["impuestoDuplicado"] = duplicados.Key,
                    ["ocurrencias"] = duplicados.Count()
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
