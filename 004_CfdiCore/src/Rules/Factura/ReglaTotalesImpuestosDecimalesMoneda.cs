/*
 * Limits the decimal places of the comprobante's two tax totals to the count the currency catalog
 * gives for the invoice's Moneda. Validar looks up that limit once and runs Verifica on each
 * total, collecting every excess into a shared list. It then returns a single fatal result that
 * lists the offending fields along with the currency and the limit.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-MON-002: los totales de impuestos del Comprobante
/// (TotalImpuestosTrasladados, TotalImpuestosRetenidos) deben respetar el
/// número máximo de decimales del catálogo c_Moneda (MXN=2, USD=2, JPY=0...).
/// </summary>
public sealed class ReglaTotalesImpuestosDecimalesMoneda : IReglaSat
{
    private readonly ICatalogoMoneda _catMoneda;

    /// <summary>
    /// The currency catalog is required; a null argument throws at construction.
    /// </summary>
    public ReglaTotalesImpuestosDecimalesMoneda(ICatalogoMoneda catMoneda)
    {
        ArgumentNullException.ThrowIfNull(catMoneda);
        _catMoneda = catMoneda;
    }

    public string Codigo => "CFDI40-F-MON-002";
    public string Descripcion => "TotalImpuestosTrasladados/Retenidos respetan c_Moneda.Decimales.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var max = _catMoneda.Decimales(f.Moneda);
        // If the catalog gives no decimal count for the invoice's currency, the rule passes
        // outright and neither total is checked.
        if (max is null) return ResultadoRegla.Ok(Codigo);

        var imp = f.Impuestos;
        var fallas = new List<string>();

        Verifica(imp.TotalImpuestosTrasladados, "TotalImpuestosTrasladados", max.Value, fallas);
        Verifica(imp.TotalImpuestosRetenidos, "TotalImpuestosRetenidos", max.Value, fallas);

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Moneda={f.Moneda} permite máximo {max.Value} decimales: {string.Join("; ", fallas)}",
            xpath: "/cfdi:Comprobante/cfdi:Impuestos",
            datos: new Dictionary<string, object?>
            {
                ["moneda"] = f.Moneda,
                ["maxDecimales"] = max.Value,
                ["camposExcedidos"] = fallas
            });
    }

    /// <summary>
    /// Verifica compares the scale reported by DecimalScale.ScaleSignificativo with the limit.
    /// Example: with a limit of 2, a value whose reported scale is 3 is recorded as "Campo=valor (3
    /// decimales)", while a reported scale of 2 or less adds nothing.
    /// </summary>
    private static void Verifica(decimal valor, string campo, int max, List<string> fallas)
    {
        var d = DecimalScale.ScaleSignificativo(valor);
        if (d > max)
            fallas.Add($"{campo}={valor} ({d} decimales)");
    }
}
