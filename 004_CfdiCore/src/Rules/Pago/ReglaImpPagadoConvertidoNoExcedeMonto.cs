/*
 * Rejects a payment receipt when, for any individual payment, the converted total of the related
 * documents in a currency other than MonedaP exceeds Monto. Validar keeps only those
 * cross-currency documents, looks up the decimal count of MonedaP in the currency catalog and
 * passes the (ImpPagado, EquivalenciaDR) pairs to a shared conversion helper. Each offending
 * payment adds one message, and all messages are joined into a single Fatal failure. AplicaA uses
 * the same ordinal currency comparison, so the rule only runs when such a document exists.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-023 (v4.0.17): cuando <c>MonedaDR ≠ MonedaP</c>, el resultado de
/// <c>Σ(ImpPagado / EquivalenciaDR)</c> truncado a los decimales de
/// <c>MonedaP</c> debe ser menor o igual a <c>Monto</c>.
/// </summary>
public sealed class ReglaImpPagadoConvertidoNoExcedeMonto : IReglaSat
{
    /// <summary>
    /// Currency catalog, used here only for the decimal count of MonedaP; the constructor rejects
    /// null.
    /// </summary>
    private readonly ICatalogoMoneda _catalogo;

    public ReglaImpPagadoConvertidoNoExcedeMonto(ICatalogoMoneda catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-023";

    public string Descripcion =>
        "Cuando MonedaDR ≠ MonedaP, Σ(ImpPagado/EquivalenciaDR) truncado a " +
        "decimales de MonedaP debe ser ≤ Monto.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                   !string.Equals(dr.MonedaDR, p.MonedaP, StringComparison.Ordinal)));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var pagoInd = pago.Pagos[i];
            var drsRelevantes = pagoInd.DocumentosRelacionados
                .Where(dr => !string.Equals(dr.MonedaDR, pagoInd.MonedaP, StringComparison.Ordinal))
                .ToList();
            if (drsRelevantes.Count == 0) continue;

            var decimalesP = _catalogo.Decimales(pagoInd.MonedaP);
            // A currency unknown to the catalog yields null decimals, and that payment is skipped
            // rather than failed, since there is no precision to truncate to.
            if (decimalesP is null) continue;

            var sumaCalculada = ConversionMonedaPago.SumaImpPagadoConvertidoTruncado(
                drsRelevantes.Select(dr => (dr.ImpPagado, dr.EquivalenciaDR)),
                decimalesP.Value,
                out var acumulado);

            // The helper's bool result gates the comparison: if it reports that the sum could not
            // be computed, acumulado is ignored. A sum equal to Monto passes.
            if (sumaCalculada && acumulado > pagoInd.Monto)
            {
                fallas.Add(
                    $"Pago #{i + 1}: Σ(ImpPagado/EquivalenciaDR) truncado ({acumulado:F2}) " +
                    $"> Monto ({pagoInd.Monto:F2}) en MonedaP={pagoInd.MonedaP}");
            }
        }

        return fallas.Count > 0
            ? ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas })
            : ResultadoRegla.Ok(Codigo);
    }
}
