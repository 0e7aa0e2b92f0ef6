/*
 * Walks the Carta Porte goods in order and fails on the first item flagged MaterialPeligroso "Sí"
 * that has no CveMaterialPeligroso. Only that first offender is reported: the details carry its
 * zero-based index and the message its one-based number.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMatPelCveRequerida : IReglaSat
{
    public string Codigo => "CFDI40-CP-MAT-002";
    public string Descripcion => "Carta Porte: MaterialPeligroso=\"Sí\" requiere CveMaterialPeligroso.";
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
            // Only the exact string "Sí" with an accented í triggers the check, so "Si", "sí" and
            // null are skipped here.
            if (m.MaterialPeligroso != "Sí") continue;

            // Null and empty both count as missing, while a key made only of whitespace passes.
            if (string.IsNullOrEmpty(m.CveMaterialPeligroso))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Mercancía #{i + 1}: MaterialPeligroso=\"Sí\" exige CveMaterialPeligroso (no se registró).",
                    "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@CveMaterialPeligroso",
                    new Dictionary<string, object?> { ["indiceMercancia"] = i });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
