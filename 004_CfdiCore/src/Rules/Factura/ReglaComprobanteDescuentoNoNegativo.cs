using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Comprobante.Descuento debe ser mayor o igual a cero (CFDI 4.0,
/// atributo "Descuento" del elemento Comprobante). Equivale a
/// <c>ReglaConceptoDescuentoNoNegativo</c>, pero a nivel raíz: refleja
/// la suma de los descuentos individuales de los Conceptos.
///
/// Stage Precheck.
/// </summary>
public sealed class ReglaComprobanteDescuentoNoNegativo : IReglaSat
{
    public string Codigo => "CFDI40-F-DES-004";
    public string Descripcion => "Comprobante.Descuento debe ser mayor o igual a cero.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies to every Factura, with no condition on Conceptos or on whether a discount was
    /// declared.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var descuento = ctx.Factura!.Descuento;
        // Zero passes; only values strictly below zero fail.
        if (descuento >= 0m)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Comprobante.Descuento={descuento} es negativo. Debe ser >= 0.",
            xpath: "/cfdi:Comprobante/@Descuento",
            datos: new Dictionary<string, object?> { ["descuento"] = descuento });
    }
}
