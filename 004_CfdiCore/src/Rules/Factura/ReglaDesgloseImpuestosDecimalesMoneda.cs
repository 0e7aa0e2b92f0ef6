/*
 * Checks that the amounts in the invoice's aggregated tax breakdown respect the decimal limit of
 * the invoice currency. The injected currency catalog supplies the limit, and an unknown currency
 * yields Ok. The rule checks both Base and Importe of every transferred tax, but only Importe of
 * every withheld tax. Each check goes through Verifica, which adds an indexed text entry such as
 * "Trasladados[0].Importe=16.123 (3 decimales)" when the limit is exceeded. All entries are
 * reported in one fatal result that points at the Impuestos node.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaDesgloseImpuestosDecimalesMoneda : IReglaSat
{
    private readonly ICatalogoMoneda _catMoneda;

    /// <summary>
    /// A null catalog is rejected at construction, so Validar can call it without checks.
    /// </summary>
    public ReglaDesgloseImpuestosDecimalesMoneda(ICatalogoMoneda catMoneda)
    {
        ArgumentNullException.ThrowIfNull(catMoneda);
        _catMoneda = catMoneda;
    }

    public string Codigo => "CFDI40-F-MON-003";
    public string Descripcion => "Base/Importe del desglose agregado de impuestos respetan c_Moneda.Decimales.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var maxDec = _catMoneda.Decimales(factura.Moneda);
        if (maxDec is null)
            return ResultadoRegla.Ok(Codigo); // Moneda desconocida: la reporta CFDI40-COM-CAT-003

        // Dereferenced without a null check, so Impuestos and both of its lists must be present,
        // even if they are empty.
        var imp = factura.Impuestos;
        var fallas = new List<string>();

        // Empty lists produce no entries, so an invoice without taxes passes.
        for (var i = 0; i < imp.Trasladados.Count; i++)
        {
            var t = imp.Trasladados[i];
            Verifica(t.Base, $"Trasladados[{i}].Base", maxDec.Value, fallas);
            Verifica(t.Importe, $"Trasladados[{i}].Importe", maxDec.Value, fallas);
        }

        // Withheld taxes contribute only their Importe; no Base is read from them.
        for (var i = 0; i < imp.Retenidos.Count; i++)
        {
            var r = imp.Retenidos[i];
            Verifica(r.Importe, $"Retenidos[{i}].Importe", maxDec.Value, fallas);
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Moneda={factura.Moneda} permite máximo {maxDec.Value} decimales: {string.Join("; ", fallas)}",
            "/cfdi:Comprobante/cfdi:Impuestos",
            new Dictionary<string, object?>
            {
                ["moneda"] = factura.Moneda,
                ["maxDecimales"] = maxDec.Value,
                ["camposExcedidos"] = fallas,
            });
    }

    /// <summary>
    /// Example: with max 2, Importe 16.123 has 3 decimals and is recorded; 16.12 is not.
    /// </summary>
    private static void Verifica(decimal valor, string campo, int max, List<string> fallas)
    {
        var scale = DecimalScale.ScaleSignificativo(valor);
        if (scale > max)
            fallas.Add($"{campo}={valor} ({scale} decimales)");
    }
}
