/*
 * Checks that MaterialPeligroso, when recorded on a goods item, is exactly "Sí" or "No". It stops
 * at the first item with any other value and returns that value with its zero-based index.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMatPelValor : IReglaSat
{
    public string Codigo => "CFDI40-CP-MAT-001";
    public string Descripcion => "Carta Porte: MaterialPeligroso, cuando se registra, debe ser \"Sí\" o \"No\".";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (var i = 0; i < mercancias.Count; i++)
        {
            var mp = mercancias[i].MaterialPeligroso;
            // An absent flag is allowed, so null and empty strings pass.
            if (string.IsNullOrEmpty(mp)) continue;
            // The comparison is ordinal and case-sensitive, so "si", "SÍ", "Si" without the accent
            // and " No" with a leading space all fail.
            if (mp == "Sí" || mp == "No") continue;

            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Mercancía #{i + 1}: MaterialPeligroso=\"{mp}\" no es válido (debe ser \"Sí\" o \"No\").",
                "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@MaterialPeligroso",
                new Dictionary<string, object?> { ["indiceMercancia"] = i, ["materialPeligroso"] = mp });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
