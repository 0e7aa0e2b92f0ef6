/*
 * Checks that the invoice-level Descuento matches the sum of the concept discounts. The rule
 * applies when either the invoice discount or any concept discount is positive. The concept sum is
 * rounded to two decimals before it is compared with ToleranciaDecimal.AproximadamenteIgual, and a
 * mismatch produces a fatal result with both values and the signed difference.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaDescuentoComprobanteIgualSumaConceptos : IReglaSat
{
    public string Codigo => "CFDI40-F-DES-002";
    public string Descripcion => "Comprobante.Descuento debe igualar la suma de Conceptos.Descuento (tolerancia ±0.01).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is not { } f) return false;
        // Including invoices with a zero header discount but discounted concepts means a missing
        // header discount is caught.
        return f.Descuento > 0m || f.Conceptos.Any(c => c.Descuento > 0m);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // Rounding half away from zero: concept discounts 0.005 and 0.010 sum to 0.015 and round
        // to 0.02.
        var sumaConceptos = Math.Round(
            factura.Conceptos.Sum(c => c.Descuento),
            2,
            MidpointRounding.AwayFromZero);
        var declarado = factura.Descuento;

        if (ToleranciaDecimal.AproximadamenteIgual(declarado, sumaConceptos))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Signed, declared minus sum: positive means the header declares more discount than the
        // concepts. The message shows only the absolute value.
        var diferencia = declarado - sumaConceptos;
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Comprobante.Descuento ({declarado:F2}) no coincide con la suma de " +
            $"Conceptos.Descuento ({sumaConceptos:F2}); diferencia={Math.Abs(diferencia):F2} " +
            $"(tolerancia ±{0.01m:F2}).",
            "/cfdi:Comprobante/@Descuento",
            new Dictionary<string, object?>
            {
                ["descuentoComprobante"] = declarado,
                ["sumaDescuentosConceptos"] = sumaConceptos,
                ["diferencia"] = diferencia,
            });
    }
}
