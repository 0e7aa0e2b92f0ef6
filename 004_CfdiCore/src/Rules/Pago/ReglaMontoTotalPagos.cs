using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-SUM-001: <c>TotalesPagoDto.MontoTotalPagos</c> debe igualar la suma de
/// <c>Monto</c> de cada <see cref="PagoIndividualDto"/>.
///
/// <para><b>Aplica únicamente bajo política misma-moneda simple:</b> cuando TODOS los pagos comparten
/// <c>MonedaP</c>, TODOS los <c>TipoCambioP</c> son 1, y TODOS los <c>DocumentoRelacionado.MonedaDR</c>
/// coinciden con <c>MonedaP</c>. En escenarios multimoneda / con conversión la regla no falla.</para>
///
/// <para>Tolerancia: ≤ 1 centavo (<see cref="ToleranciaDecimal.AproximadamenteIgual"/>), defensiva
/// contra redondeos del XML.</para>
///
/// <para>Severidad: <see cref="NivelSeveridad.Fatal"/>.</para>
///
/// <para>Estructura del XML: <c>cfdi:Pago</c> con la forma:
/// <code>
/// &lt;pago20:Pagos Version="2.0"&gt;
///   &lt;pago20:Totales MontoTotalPagos="..."/&gt;
///   &lt;pago20:Pago Monto="..." MonedaP="..." TipoCambioP="..."&gt;
///     &lt;pago20:DoctoRelacionado MonedaDR="..."/&gt;
///   &lt;/pago20:Pago&gt;
/// &lt;/pago20:Pagos&gt;
/// </code></para>
/// </summary>
public sealed class ReglaMontoTotalPagos : IReglaSat
{
    public string Codigo => "CFDI40-P-SUM-001";
    public string Descripcion =>
        "MontoTotalPagos debe igualar la suma de Monto de cada Pago (misma-moneda).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;

        // Salir del alcance si alguna condición misma-moneda no se cumple:
        //   - algún TipoCambioP != 1 (multimoneda con conversión),
        //   - los MonedaP no son todos iguales,
        //   - algún DocumentoRelacionado.MonedaDR difiere de MonedaP.
        if (pago.Pagos.Any(x => x.TipoCambioP != 1m))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Ordinal comparison means "usd" and "USD" count as different currencies and push the
        // document out of this rule's scope.
        var monedasDistintas = pago.Pagos.Select(x => x.MonedaP).Distinct(StringComparer.Ordinal).Count();
        if (monedasDistintas > 1)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // A payment with no related documents passes this check, because All over an empty list is
        // true.
        var monedaConsistenteConDR = pago.Pagos.All(pago =>
            pago.DocumentosRelacionados.All(dr => string.Equals(dr.MonedaDR, pago.MonedaP, StringComparison.Ordinal)));
        if (!monedaConsistenteConDR)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Amounts are summed without conversion, which is only meaningful because every rate was
        // confirmed to be 1 above.
        var sumaMontos = pago.Pagos.Sum(x => x.Monto);
        var declarado = pago.Totales.MontoTotalPagos;

        // A one-cent tolerance absorbs XML rounding, e.g. declared 100.00 against
        // 33.33+33.33+33.33 = 99.99 passes.
        if (ToleranciaDecimal.AproximadamenteIgual(declarado, sumaMontos))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The absolute difference is reported, so the message does not say whether the declared
        // total is over or under.
        var diferencia = Math.Abs(declarado - sumaMontos);
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"MontoTotalPagos declarado ({declarado:F2}) difiere de la suma de {pago.Pagos.Count} pago(s) ({sumaMontos:F2}) en {diferencia:F2}.",
            datos: new Dictionary<string, object?>
            {
                ["declarado"] = declarado,
                ["suma"] = sumaMontos,
                ["cantidadPagos"] = pago.Pagos.Count
            });
    }
}
