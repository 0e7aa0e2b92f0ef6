/*
 * Checks that a positive Comprobante.Descuento has no more decimals than the invoice currency
 * allows, using the injected currency catalog. AplicaA requires a positive discount and a
 * non-blank currency code. Validar returns Ok when the currency is unknown or when the decimal
 * count is within the limit; otherwise it returns a fatal result that carries the currency, the
 * limit, the discount and its decimal count.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaDescuentoComprobanteDecimalesMoneda : IReglaSat
{
    private readonly ICatalogoMoneda _catalogoMoneda;

    /// <summary>
    /// A null catalog is rejected at construction, so Validar can call it without checks.
    /// </summary>
    public ReglaDescuentoComprobanteDecimalesMoneda(ICatalogoMoneda catalogoMoneda)
    {
        ArgumentNullException.ThrowIfNull(catalogoMoneda);
        _catalogoMoneda = catalogoMoneda;
    }

    public string Codigo => "CFDI40-F-IMP-DEC-002";
    public string Descripcion => "Comprobante.Descuento debe respetar c_Moneda.Decimales.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Zero or negative discounts and blank currencies skip the rule entirely.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is { } f
           && f.Descuento > 0m
           && !string.IsNullOrWhiteSpace(f.Moneda);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var maxDec = _catalogoMoneda.Decimales(factura.Moneda);
        if (maxDec is null)
            return ResultadoRegla.Ok(Codigo); // CFDI40-COM-CAT-003 captura moneda desconocida

        // Example: with a limit of 2, a discount of 10.255 gives 3 and fails; 10.25 passes.
        var actualDec = DecimalScale.ScaleSignificativo(factura.Descuento);
        if (actualDec <= maxDec.Value)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Comprobante.Descuento={factura.Descuento} tiene {actualDec} decimales " +
            $"(moneda {factura.Moneda} permite ≤ {maxDec.Value}).",
            "/cfdi:Comprobante/@Descuento",
            new Dictionary<string, object?>
            {
                ["moneda"] = factura.Moneda,
                ["maxDecimales"] = maxDec.Value,
                ["descuento"] = factura.Descuento,
                ["decimales"] = actualDec,
            });
    }
}
