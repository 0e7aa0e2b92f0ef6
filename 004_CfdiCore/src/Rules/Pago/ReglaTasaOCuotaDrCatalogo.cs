/*
 * Checks every tax entry under each related document of each payment against the rate catalogue:
 * the tax key, factor type, transfer-or-withholding kind and rate must form a combination the
 * catalogue accepts. Validar walks payments, then related documents, and hands each document's
 * transfer list and withholding list to ValidarLista. ValidarLista appends one message per
 * rejected entry to a shared list. Every failure is collected rather than stopping at the first,
 * and all of them are reported together in a single result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTasaOCuotaDrCatalogo : IReglaSat
{
    /// <summary>
    /// Injected catalogue that decides which (key, factor, kind, rate) combinations are valid; the
    /// constructor rejects null.
    /// </summary>
    private readonly ICatalogoTasaOCuota _catalogo;
    private const string TipoTraslado = "Traslado";
    private const string TipoRetencion = "Retencion";

    public ReglaTasaOCuotaDrCatalogo(ICatalogoTasaOCuota catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-020";
    public string Descripcion => "TrasladoDR/RetenciónDR: combinación (clave, TipoFactor, tipo, TasaOCuota) válida en c_TasaOCuota.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only when at least one entry across all documents has a factor other than the exact,
    /// case-sensitive "Exento". A null factor counts as non-exempt, so it makes the rule apply.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
               dr.TrasladosDR.Concat(dr.RetencionesDR).Any(t =>
                   !string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal))));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving access relies on AplicaA having returned true, which guarantees Pago
        // is not null.
        PagoDto pago = ctx.Pago!;
        List<string> fallas = new();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (int j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];
                // The catalogue kind ("Traslado"/"Retencion") drives the lookup, while the node
                // name only labels messages. Indices are passed one-based, so the first payment is
                // reported as "Pago #1".
                ValidarLista(dr.TrasladosDR, TipoTraslado, "TrasladoDR", i + 1, j + 1, fallas);
                ValidarLista(dr.RetencionesDR, TipoRetencion, "RetenciónDR", i + 1, j + 1, fallas);
            }
        }

        // Messages are joined with " | " for the text, and the same list is attached under
        // "fallas" for callers that want them separately.
        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }

    private void ValidarLista(
        IReadOnlyList<ImpuestoDto> lista,
        string                     tipo,
        string                     tipoNodo,
        int                        indicePago,
        int                        indiceDr,
        List<string>               fallas)
    {
        for (int k = 0; k < lista.Count; k++)
        {
            ImpuestoDto imp = lista[k];

            // Exempt entries are skipped before the catalogue is consulted, matching the filter in
            // AplicaA.
            if (!string.Equals(imp.TipoFactor, "Exento", StringComparison.Ordinal)
                && !_catalogo.EsCombinacionValida(imp.Clave, imp.TipoFactor, tipo, imp.TasaOCuota))
            {
                // Trailing zeros are trimmed, so a rate of 0.160000 prints as "0.16"; a missing
                // rate prints as "null".
                string tasa = imp.TasaOCuota?.ToString("0.######") ?? "null";
                fallas.Add(
                    $"Pago #{indicePago}, DR #{indiceDr}, {tipoNodo} #{k + 1}: " +
                    $"TasaOCuotaDR '{tasa}' inválida para impuesto '{imp.Clave}'/{imp.TipoFactor}.");
            }
        }
    }
}
