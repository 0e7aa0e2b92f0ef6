/*
 * Compares the declared MontoTotalPagos with the converted sum of each payment's Monto and
 * TipoCambioP, only when the payment set is multi-currency. AplicaA settles that scope with three
 * checks in turn, so Validar does no scope filtering of its own. The sum comes from
 * ConversionMonedaPago, and the equality test comes from ToleranciaDecimal.AproximadamenteIgual.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-SUM-003: en escenarios multimoneda, <c>MontoTotalPagos</c> debe igualar
/// <c>redondeo2dec(Σ[Monto×TipoCambioP])</c> con tolerancia ≤ 1 centavo.
///
/// <para>Sólo aplica cuando el escenario multimoneda está presente:
///   - algún <c>Pago.TipoCambioP != 1</c>, o
///   - <c>Pago.MonedaP</c> distinta entre pagos, o
///   - algún <c>DocumentoRelacionado.MonedaDR</c> difiere de <c>Pago.MonedaP</c>.</para>
/// </summary>
public sealed class ReglaMontoTotalPagosConversionMultimoneda : IReglaSat
{
    public string Codigo => "CFDI40-P-SUM-003";

    public string Descripcion =>
        "MontoTotalPagos debe igualar el redondeo(Σ Monto×TipoCambioP) en escenarios multimoneda.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        // This guard keeps the later checks from dereferencing a null Pago; an empty payment list
        // is also out of scope.
        if (ctx.Tipo != TipoComprobante.Pago || ctx.Pago is null || ctx.Pago.Pagos.Count == 0)
        {
            return false;
        }

        var pago = ctx.Pago;

        if (pago.Pagos.Any(x => x.TipoCambioP != 1m))
        {
            return true;
        }

        // The ordinal comparison makes "usd" and "USD" count as two currencies, which is enough to
        // bring the document into scope.
        if (pago.Pagos.Select(x => x.MonedaP).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            return true;
        }

        // Example: two MXN payments with TipoCambioP 1, where one related document has MonedaDR
        // USD, reach this last check and return true.
        return pago.Pagos.Any(pago =>
            pago.DocumentosRelacionados.Any(dr => !string.Equals(dr.MonedaDR, pago.MonedaP, StringComparison.Ordinal)));
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;

        var pares = pago.Pagos.Select(x => (x.Monto, x.TipoCambioP));
        // Only Monto and TipoCambioP are passed on, so MonedaDR and the related documents play no
        // part in the converted total.
        var sumaConvertida = ConversionMonedaPago.SumaMontoConvertidoMxn(pares);
        var declarado = pago.Totales.MontoTotalPagos;

        if (ToleranciaDecimal.AproximadamenteIgual(declarado, sumaConvertida))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The absolute difference goes into both the message and the data, so the size of the
        // mismatch is shown whatever its sign.
        var diferencia = Math.Abs(declarado - sumaConvertida);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"SUM-003 MontoTotalPagos declarado ({declarado:F2}) difiere de " +
            $"redondeo(Σ Monto×TipoCambioP) ({sumaConvertida:F2}) en {diferencia:F2}.",
            datos: new Dictionary<string, object?>
            {
                ["declarado"] = declarado,
                ["sumaConvertida"] = sumaConvertida,
                ["diferencia"] = diferencia,
                ["cantidadPagos"] = pago.Pagos.Count
            });
    }
}
