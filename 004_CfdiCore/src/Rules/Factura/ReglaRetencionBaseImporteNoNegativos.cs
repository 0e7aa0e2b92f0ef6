using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-RET-002 — En todo Impuesto Retenido se debe cumplir:
/// <list type="bullet">
///   <item><c>Base &gt; 0</c> (estrictamente positivo) cuando <c>TipoFactor = "Tasa"</c> o <c>"Cuota"</c>.</item>
///   <item><c>Importe ≥ 0</c> (mayor o igual a cero) <strong>siempre</strong> — incluido
///         el caso superset <c>TipoFactor="Exento"</c>, donde el SAT obliga a consignar
///         explícitamente <c>0</c> en el atributo <c>Importe</c>.</item>
/// </list>
///
/// <para>
/// <b>Por qué <c>Importe ≥ 0</c> y no <c>&gt; 0</c>:</b> la versión general de traslado
/// validaba <c>Importe &gt; 0</c>, pero el superset de retenciones admite explícitamente
/// retenciones exentas a valor <c>0</c>. El SAT cataloga <c>TipoFactor="Exento"</c> como
/// <em>"Tasa, Cuota o Cantidad exenta que no genera un importe a retener"</em>: si el comprobante
/// declara una retención exenta, el atributo <c>Importe</c> se debe poblar igualmente con
/// <c>0</c>, no se omite.
/// </para>
///
/// <para>
/// Severidad <strong>Fatal</strong>. Aplica a todo comprobante que declare al menos una
/// retención (concepto o cabecero).
/// </para>
/// </summary>
public sealed class ReglaRetencionBaseImporteNoNegativos : IReglaSat
{
    private static readonly HashSet<string> TipoFactorConBase = new(StringComparer.Ordinal)
    {
        "Tasa", "Cuota"
    };

    public string Codigo => "CFDI40-F-RET-002";
    public string Descripcion => "Retencion: Base > 0 (Tasa/Cuota) e Importe ≥ 0 (concepto y cabecero).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && (ctx.Factura.Conceptos.Any(c => c.ImpuestosRetenidos.Count > 0)
            || ctx.Factura.Impuestos.Retenidos.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<Dictionary<string, object>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            for (var j = 0; j < concepto.ImpuestosRetenidos.Count; j++)
            {
                var r = concepto.ImpuestosRetenidos[j];
                // A Base of exactly 0 fails for Tasa and Cuota; any other TipoFactor, including
                // Exento, skips the Base check.
                if (TipoFactorConBase.Contains(r.TipoFactor) && r.Base <= 0m)
                {
                    fallas.Add(FallaConcepto(i, j, "Base", r.Base));
                }

                // Base and Importe are checked independently, so one retention can add two entries
                // to the failures.
                if (r.Importe < 0m)
                {
                    fallas.Add(FallaConcepto(i, j, "Importe", r.Importe));
                }
            }
        }

        // Header retentions use a separate detail shape with no concepto index, so the two kinds
        // of failure can be told apart.
        for (var i = 0; i < factura.Impuestos.Retenidos.Count; i++)
        {
            var r = factura.Impuestos.Retenidos[i];
            if (TipoFactorConBase.Contains(r.TipoFactor) && r.Base <= 0m)
            {
                fallas.Add(FallaCabecero(i, "Base", r.Base));
            }
            if (r.Importe < 0m)
            {
                fallas.Add(FallaCabecero(i, "Importe", r.Importe));
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} campo(s) negativo(s) en Retenciones.",
            xpath: "/cfdi:Comprobante//cfdi:Retencion/@Base|/cfdi:Comprobante//cfdi:Retencion/@Importe",
            datos: new Dictionary<string, object>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas
            });
    }

    private static Dictionary<string, object> FallaConcepto(
        int indiceConcepto, int indiceRetencion, string campo, decimal valor) =>
        new()
        {
            ["indiceConcepto"] = indiceConcepto,
            ["indiceRetencion"] = indiceRetencion,
            ["campo"] = campo,
            ["valor"] = valor
        };

    private static Dictionary<string, object> FallaCabecero(int indiceCabeceroRetencion, string campo, decimal valor) =>
        new()
        {
            ["indiceCabeceroRetencion"] = indiceCabeceroRetencion,
            ["campo"] = campo,
            ["valor"] = valor
        };
}
