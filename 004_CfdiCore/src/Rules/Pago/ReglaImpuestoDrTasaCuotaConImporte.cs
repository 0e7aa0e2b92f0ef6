/*
 * Checks that every transfer or withholding with TipoFactor Tasa or Cuota, in every related
 * document of every payment, carries TasaOCuotaDR and ImporteDR. AplicaA admits a Pago CFDI only
 * when at least one such tax exists, so Validar takes ctx.Pago as non-null. Validar walks payments
 * and documents and passes 1-based positions to ValidarLista, which appends to one shared list.
 * All messages are joined with " | " into a single Fatal failure that also carries the list under
 * "fallas".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-019: si TipoFactor es Tasa o Cuota, TasaOCuotaDR e ImporteDR son obligatorios.
/// </summary>
public sealed partial class ReglaImpuestoDrTasaCuotaConImporte : IReglaSat
{
    /// <summary>
    /// Ordinal match, so "tasa" or "TASA" is not recognised.
    /// </summary>
    private static readonly HashSet<string> FactoresConImporte =
        new(StringComparer.Ordinal) { "Tasa", "Cuota" };

    public string Codigo => "CFDI40-P-DR-019";
    public string Descripcion => "ImpuestoDR con TipoFactor=Tasa/Cuota requiere TasaOCuotaDR e ImporteDR.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
            dr.TrasladosDR.Concat(dr.RetencionesDR).Any(t => FactoresConImporte.Contains(t.TipoFactor))));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];

                ValidarLista(dr.TrasladosDR, "TrasladoDR", i + 1, j + 1, fallas);
                ValidarLista(dr.RetencionesDR, "RetenciónDR", i + 1, j + 1, fallas);
            }
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
