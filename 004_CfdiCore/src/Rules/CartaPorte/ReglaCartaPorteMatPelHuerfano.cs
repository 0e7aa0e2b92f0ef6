/*
 * Complements the rules that demand hazardous-material data: any goods item not flagged exactly
 * "Sí" must leave CveMaterialPeligroso, Embalaje and DescripEmbalaje empty. The first offending
 * item ends the scan. It is reported against the Mercancia element rather than a single attribute,
 * because any of the three fields can trigger it.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMatPelHuerfano : IReglaSat
{
    public string Codigo => "CFDI40-CP-MAT-004";
    public string Descripcion => "Carta Porte: sin MaterialPeligroso=\"Sí\" no debe haber Cve/Embalaje/DescripEmbalaje.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (var i = 0; i < mercancias.Count; i++)
        {
            var m = mercancias[i];
            // Null, "No" and invalid values such as "Si" all fall through to the check, so an item
            // with a bad flag and a key also fails here.
            if (m.MaterialPeligroso == "Sí") continue;

            // Null and empty count as absent, while whitespace-only text counts as present and
            // fails.
            if (!string.IsNullOrEmpty(m.CveMaterialPeligroso)
                || !string.IsNullOrEmpty(m.Embalaje)
                || !string.IsNullOrEmpty(m.DescripEmbalaje))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Mercancía #{i + 1}: hay datos de material peligroso (Cve/Embalaje/DescripEmbalaje) sin MaterialPeligroso=\"Sí\".",
                    "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia",
                    new Dictionary<string, object?> { ["indiceMercancia"] = i });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
