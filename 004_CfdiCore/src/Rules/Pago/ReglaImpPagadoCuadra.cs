/*
 * Checks, payment by payment, that the related documents' ImpPagado values, each divided by its
 * EquivalenciaDR, add up to Monto within the shared decimal tolerance. Payments without documents
 * are skipped, and every mismatch becomes one message in a single Fatal failure, with the list
 * also stored under "fallas".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-001: la suma de <c>ImpPagado</c> por pago debe coincidir con
/// <c>Monto</c>, convirtiendo cada <c>ImpPagado</c> de la moneda del DR a la
/// moneda del Pago mediante <c>EquivalenciaDR</c>.
/// </summary>
public sealed class ReglaImpPagadoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-001";

    public string Descripcion =>
        "La suma de ImpPagado (convertidos con EquivalenciaDR) debe " +
        "coincidir con Monto del Pago.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var pagoIndividual = pago.Pagos[i];
            if (pagoIndividual.DocumentosRelacionados.Count == 0) continue;

            // A missing EquivalenciaDR counts as 1, so those amounts are added unchanged. For
            // example, ImpPagado 100 and 50 with equivalences 1 and 2 give 100 + 25 = 125. No
            // truncation is applied here, unlike CFDI40-P-DR-023.
            decimal sumaConvertida = pagoIndividual.DocumentosRelacionados
                .Sum(dr => dr.ImpPagado / dr.EquivalenciaDR.GetValueOrDefault(1m));

            if (!ToleranciaDecimal.AproximadamenteIgual(sumaConvertida, pagoIndividual.Monto))
            {
                // The difference is absolute, so the message does not say whether the sum is over
                // or under Monto.
                var diferencia = Math.Abs(sumaConvertida - pagoIndividual.Monto);
                fallas.Add(
                    $"Pago #{i + 1}: suma DR convertida ({sumaConvertida:F2}) " +
                    $"≠ Monto ({pagoIndividual.Monto:F2}), diferencia {diferencia:F2}");
            }
        }

        return fallas.Count > 0
            ? ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas })
            : ResultadoRegla.Ok(Codigo);
    }
}
