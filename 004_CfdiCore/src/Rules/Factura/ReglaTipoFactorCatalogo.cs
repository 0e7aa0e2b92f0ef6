/*
 * Checks every TipoFactor in an invoice's tax lines against an injected catalog and reports all
 * misses in one fatal result. Validar walks each concept's transferred and withheld tax lists,
 * then the comprobante-level transferred list. For each list, ValidarLista appends one message per
 * unknown value to a shared list. The result therefore carries every failure instead of stopping
 * at the first one.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-007: TipoFactor debe ser un valor reconocido en catálogo
/// c_TipoFactor (Tasa, Cuota, Exento). Aplica a los impuestos a nivel
/// CONCEPTO Y COMPROBANTE.
/// </summary>
public sealed class ReglaTipoFactorCatalogo : IReglaSat
{
    private readonly ICatalogoTipoFactor _catalogo;

    /// <summary>
    /// The catalog is required; a null argument throws here instead of failing later inside
    /// ValidarLista.
    /// </summary>
    public ReglaTipoFactorCatalogo(ICatalogoTipoFactor catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-IMP-007";
    public string Descripcion =>
        "TipoFactor debe existir en c_TipoFactor del SAT (Tasa/Cuota/Exento).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving access relies on AplicaA having confirmed that Factura is present, so
        // Validar should only run after that check passes.
        var f = ctx.Factura!;
        var fallas = new List<string>();

        for (int i = 0; i < f.Conceptos.Count; i++)
        {
            ValidarLista(f.Conceptos[i].ImpuestosTrasladados, $"Concepto[{i}].Traslado", fallas);
            ValidarLista(f.Conceptos[i].ImpuestosRetenidos,    $"Concepto[{i}].Retencion", fallas);
        }
        ValidarLista(f.Impuestos.Trasladados, "Comprobante.Trasladado", fallas);

        // An empty fallas list yields Ok, and that includes an invoice with no tax lines at all.
        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} impuesto(s) con TipoFactor fuera de catálogo: {string.Join(" | ", fallas)}",
            xpath: "/cfdi:Comprobante//cfdi:Impuesto/@TipoFactor",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count
            });
    }

    private void ValidarLista(
        IReadOnlyList<ImpuestoDto> lista,
        string contexto,
        List<string> fallas)
    {
        for (int i = 0; i < lista.Count; i++)
        {
            var tf = lista[i].TipoFactor;
            if (!_catalogo.Existe(tf))
                fallas.Add($"{contexto}[{i}]: TipoFactor '{tf}' no existe en c_TipoFactor.");
        }
    }
}
