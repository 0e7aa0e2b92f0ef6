/*
 * Applies the upper-bound check to documents in the same currency as their payment, complementing
 * the cross-currency rule CFDI40-P-DR-023. For each payment it keeps the documents whose MonedaDR
 * matches MonedaP under an ordinal, case-sensitive comparison. It sums their ImpPagado without
 * conversion or tolerance and records one message for each payment whose sum exceeds Monto. The
 * messages form a single Fatal failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-022 (v4.0.17): para los <c>DoctoRelacionado</c> de un
/// <c>Pago</c> con la misma moneda que <c>MonedaP</c>, la suma de sus
/// <c>ImpPagado</c> no puede exceder <c>Monto</c>.
/// </summary>
public sealed class ReglaImpPagadoNoExcedeMonto : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-022";

    public string Descripcion =>
        "Cuando MonedaDR == MonedaP, Σ ImpPagado de DRs debe ser ≤ Monto del Pago.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                   string.Equals(dr.MonedaDR, p.MonedaP, StringComparison.Ordinal)));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var pagoInd = pago.Pagos[i];
            var drsRelevantes = pagoInd.DocumentosRelacionados
                .Where(dr => string.Equals(dr.MonedaDR, pagoInd.MonedaP, StringComparison.Ordinal))
                .ToList();

            // A payment with only cross-currency documents is left to the other rule and produces
            // no message here.
            if (drsRelevantes.Count == 0) continue;

            var suma = drsRelevantes.Sum(dr => dr.ImpPagado);
            // The comparison is strict and unrounded: a sum of exactly Monto passes, while 100.001
            // against a Monto of 100 fails.
            if (suma > pagoInd.Monto)
            {
                fallas.Add(
                    $"Pago #{i + 1}: suma ImpPagado ({suma:F2}) " +
                    $"> Monto ({pagoInd.Monto:F2}) — monedas iguales ({pagoInd.MonedaP})");
            }
        }

        return fallas.Count > 0
            ? ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas })
            : ResultadoRegla.Ok(Codigo);
    }
}
