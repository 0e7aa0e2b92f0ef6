/*
 * Checks that the invoice's SubTotal, Descuento and Total use no more decimals than the catalog
 * allows for the invoice currency. The injected currency catalog supplies the limit. An unknown
 * currency yields Ok here and is left to another rule. Each amount goes through Verifica, which
 * measures its decimal count with DecimalScale and appends a text entry when the limit is
 * exceeded. All entries are joined into one fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaDecimalesSegunMoneda : IReglaSat
{
    private readonly ICatalogoMoneda _catMoneda;

    /// <summary>
    /// A null catalog is rejected at construction, so Validar can call it without checks.
    /// </summary>
    public ReglaDecimalesSegunMoneda(ICatalogoMoneda catMoneda)
    {
        ArgumentNullException.ThrowIfNull(catMoneda);
        _catMoneda = catMoneda;
    }

    public string Codigo => "CFDI40-F-MON-001";
    public string Descripcion => "Decimales de los montos respetan c_Moneda.Decimales.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // Returns null for currencies the catalog does not know.
        var maxDec = _catMoneda.Decimales(factura.Moneda);
        if (maxDec is null)
            return ResultadoRegla.Ok(Codigo); // Moneda desconocida: la reporta CFDI40-COM-CAT-003

        var fallas = new List<string>();
        Verifica(factura.SubTotal, "SubTotal", maxDec.Value, fallas);
        // A zero discount is skipped, so an absent discount never adds a failure entry.
        if (factura.Descuento != 0m)
            Verifica(factura.Descuento, "Descuento", maxDec.Value, fallas);
        Verifica(factura.Total, "Total", maxDec.Value, fallas);

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Moneda={factura.Moneda} permite máximo {maxDec.Value} decimales: {string.Join("; ", fallas)}",
            null,
            new Dictionary<string, object?>
            {
                ["moneda"] = factura.Moneda,
                ["maxDecimales"] = maxDec.Value,
                ["camposExcedidos"] = fallas,
            });
    }

    /// <summary>
    /// Example: with max 2, Total=100.125 has 3 decimals and adds "Total=100.125 (3 decimales)";
    /// with 100.12 nothing is added.
    /// </summary>
    private static void Verifica(decimal valor, string campo, int max, List<string> fallas)
    {
        var scale = DecimalScale.ScaleSignificativo(valor);
        if (scale > max)
            fallas.Add($"{campo}={valor} ({scale} decimales)");
    }
}
