/*
 * Recomputes each transferred and withheld tax line of every related document as base times rate
 * or quota, and fails when the reported amount differs beyond the shared decimal tolerance.
 * Validar walks payments and documents and hands both tax lists to ValidarLista, which appends to
 * a shared message list. All mismatches across the receipt are therefore gathered into one Fatal
 * failure. Lines with other factor types or without a rate are skipped.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-021: cuando un impuesto en DoctoRelacionado declara
/// <c>TipoFactorDR</c> con fórmula base × TasaOCuotaDR (Tasa o Cuota),
/// el <c>ImporteDR</c> reportado debe coincidir con ese producto
/// dentro de la tolerancia de <c>ToleranciaDecimal</c> (±0.01).
/// </summary>
public sealed class ReglaImporteDrCuadra : IReglaSat
{
    /// <summary>
    /// An exact, case-sensitive set of factor types that have a multiplication formula. Any other
    /// TipoFactor, including differently cased text, is excluded from both AplicaA and
    /// ValidarLista.
    /// </summary>
    private static readonly HashSet<string> FactoresConFormula
        = new(StringComparer.Ordinal) { "Tasa", "Cuota" };

    public string Codigo => "CFDI40-P-DR-021";

    public string Descripcion =>
        "ImporteDR debe cuadrar con BaseDR × TasaOCuotaDR (tolerancia ±0.01) " +
        "para TipoFactor=Tasa/Cuota.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                   dr.TrasladosDR.Concat(dr.RetencionesDR)
                       .Any(imp => FactoresConFormula.Contains(imp.TipoFactor))));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var pagoIndividual = pago.Pagos[i];
            for (int j = 0; j < pagoIndividual.DocumentosRelacionados.Count; j++)
            {
                var dr = pagoIndividual.DocumentosRelacionados[j];
                // The node label and the 1-based positions are passed in so each message names the
                // list and document it came from.
                ValidarLista(dr.TrasladosDR,  "TrasladoDR", i + 1, j + 1, fallas);
                ValidarLista(dr.RetencionesDR, "RetenciónDR", i + 1, j + 1, fallas);
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }

    private static void ValidarLista(
        IReadOnlyList<ImpuestoDto> lista,
        string tipoNodo,
        int indicePago,
        int indiceDr,
        List<string> fallas)
    {
        for (int k = 0; k < lista.Count; k++)
        {
            var imp = lista[k];
            if (!FactoresConFormula.Contains(imp.TipoFactor)) continue;

            // Si TasaOCuota esta ausente no podemos validar la fórmula aquí.
            if (imp.TasaOCuota is null) continue;

            // The product is not rounded before comparison. For example, base 250 at rate 0.08
            // gives 20, so a reported ImporteDR of 20.00 passes, and any other amount is judged by
            // ToleranciaDecimal.
            var esperado = imp.Base * imp.TasaOCuota.Value;
            if (!ToleranciaDecimal.AproximadamenteIgual(imp.Importe, esperado))
            {
                fallas.Add(
                    $"Pago #{indicePago}, DR #{indiceDr}, {tipoNodo} #{k + 1}: " +
                    $"ImporteDR ({imp.Importe:F2}) ≠ BaseDR×TasaOCuotaDR ({esperado:F2}).");
            }
        }
    }
}
