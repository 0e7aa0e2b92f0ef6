/*
 * Fails an invoice whose Descuento exceeds its SubTotal by more than the standard tolerance, and
 * otherwise returns Ok. It reports the subtotal, the discount and the signed difference.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaDescuentoNoExcedeSubtotal : IReglaSat
{
    public string Codigo => "CFDI40-F-DES-001";
    public string Descripcion => "El Descuento de la factura no puede exceder el SubTotal.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var subtotal = factura.SubTotal;
        var descuento = factura.Descuento;
        // Positive or zero means the discount fits within the subtotal.
        var diferencia = subtotal - descuento;

        // If ToleranciaEstandar is 0.01, as the message states, then SubTotal 100 with Descuento
        // 100.005 gives -0.005 and passes, while Descuento 100.02 gives -0.02 and fails.
        if (diferencia >= -ToleranciaDecimal.ToleranciaEstandar)
        {
            // Negativo controlado por tolerancia ±0.01 ó positivo (lo normal).
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"El Descuento ({descuento:F2}) excede el SubTotal ({subtotal:F2}) " +
            $"por {Math.Abs(diferencia):F2} (tolerancia ±{0.01m:F2}).",
            null,
            new Dictionary<string, object?>
            {
                ["subtotal"] = subtotal,
                ["descuento"] = descuento,
                ["diferencia"] = diferencia,
            });
    }
}
