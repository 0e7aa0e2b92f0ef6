/*
 * For goods flagged MaterialPeligroso "Sí", requires an Embalaje value and limits DescripEmbalaje
 * to 100 characters. Goods are checked in order and each failed check returns at once, so only the
 * first problem is reported. For a single item, a missing Embalaje is reported before an overlong
 * description.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMatPelEmbalaje : IReglaSat
{
    public string Codigo => "CFDI40-CP-MAT-003";
    public string Descripcion => "Carta Porte: MaterialPeligroso=\"Sí\" requiere Embalaje; DescripEmbalaje ≤100.";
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
            // Goods not flagged with the exact "Sí" skip both checks, so this rule never checks
            // the length of their description.
            if (m.MaterialPeligroso != "Sí") continue;

            if (string.IsNullOrEmpty(m.Embalaje))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Mercancía #{i + 1}: MaterialPeligroso=\"Sí\" exige Embalaje (no se registró).",
                    "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@Embalaje",
                    new Dictionary<string, object?> { ["indiceMercancia"] = i });
            }

            // A null description is allowed. Length counts UTF-16 code units, so 100 passes and
            // 101 fails, and the count is returned under longitud.
            if (m.DescripEmbalaje is not null && m.DescripEmbalaje.Length > 100)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Mercancía #{i + 1}: DescripEmbalaje excede 100 caracteres ({m.DescripEmbalaje.Length}).",
                    "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@DescripEmbalaje",
                    new Dictionary<string, object?> { ["indiceMercancia"] = i, ["longitud"] = m.DescripEmbalaje.Length });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
