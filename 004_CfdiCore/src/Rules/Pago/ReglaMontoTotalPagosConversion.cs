using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-SUM-002 (PREVIEW conversión misma-moneda): cuando el escenario aplica
/// PERO las monedas son TODAS iguales, el <c>MontoTotalPagos</c> debe igualar la suma de
/// los <c>Monto</c> dentro de cada <c>Pago</c>.
///
/// El caso multimoneda se cubre en SUM-003.
/// </summary>
public sealed class ReglaMontoTotalPagosConversion : IReglaSat
{
    /// <summary>
    /// The scope exits and the sum check repeat SUM-001 step for step, so a mismatch in the
    /// same-currency case is reported under both codes.
    /// </summary>
    public string Codigo => "CFDI40-P-SUM-002";

    public string Descripcion =>
        "MontoTotalPagos debe igualar la suma de Monto de cada Pago (misma-moneda; multimoneda diferido).";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;

        // Salta escenario claro: si TipoCambioP != 1 en algún pago o MonedaP son distintas o DR.MonedaDR no coincide.
        if (pago.Pagos.Any(x => x.TipoCambioP != 1m))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        var monedasDistintas = pago.Pagos.Select(x => x.MonedaP).Distinct(StringComparer.Ordinal).Count();
        if (monedasDistintas > 1)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Payments without related documents count as consistent, since All over an empty list is
        // true.
        var monedaConsistenteConDR = pago.Pagos.All(pago =>
            pago.DocumentosRelacionados.All(dr => string.Equals(dr.MonedaDR, pago.MonedaP, StringComparison.Ordinal)));

        if (!monedaConsistenteConDR)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        var sumaMontos = pago.Pagos.Sum(x => x.Monto);
        var declarado = pago.Totales.MontoTotalPagos;

        // One-cent tolerance, e.g. declared 150.00 against a sum of 150.01 passes, 150.02 fails.
        if (ToleranciaDecimal.AproximadamenteIgual(declarado, sumaMontos))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        var diferencia = Math.Abs(declarado - sumaMontos);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"SUM-002 MontoTotalPagos declarado ({declarado:F2}) difiere de la suma de " +
            $"{pago.Pagos.Count} pago(s) ({sumaMontos:F2}) en {diferencia:F2} " +
            "(misma-moneda; conversión multimoneda diferida).",
            datos: new Dictionary<string, object?>
            {
                ["declarado"] = declarado,
                ["suma"] = sumaMontos,
                ["cantidadPagos"] = pago.Pagos.Count
            });
    }
}
