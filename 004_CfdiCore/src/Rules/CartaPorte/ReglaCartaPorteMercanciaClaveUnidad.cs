/*
 * Checks each goods item's ClaveUnidad against an injected unit catalog, but enforces this only
 * when the catalog reports itself complete. With an incomplete catalog every item passes.
 * Otherwise the first unknown key fails the rule and is reported with its index.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMercanciaClaveUnidad : IReglaSat
{
    private readonly ICatalogoUnidad _cat;

    /// <summary>
    /// The catalog is required: a null argument throws at construction instead of failing later
    /// inside Validar.
    /// </summary>
    public ReglaCartaPorteMercanciaClaveUnidad(ICatalogoUnidad cat)
    {
        ArgumentNullException.ThrowIfNull(cat);
        _cat = cat;
    }

    public string Codigo => "CFDI40-CP-MER-010";
    public string Descripcion => "Carta Porte: la ClaveUnidad de cada mercancía debe existir en c_ClaveUnidad si el catálogo está completo.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (var i = 0; i < mercancias.Count; i++)
        {
            var clave = mercancias[i].ClaveUnidad;
            // EsCompleto is evaluated first, so Existe is never called for an incomplete catalog.
            // What Existe does with a null key depends on the catalog; the failure details show a
            // null key as "(null)".
            if (!_cat.EsCompleto || _cat.Existe(clave)) continue;

            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Mercancía #{i + 1}: ClaveUnidad='{clave}' no existe en c_ClaveUnidad del SAT.",
                "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@ClaveUnidad",
                new Dictionary<string, object?> { ["indiceMercancia"] = i, ["claveUnidad"] = clave ?? "(null)" });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
