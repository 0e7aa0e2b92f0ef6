using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-AUT-007. <c>ConfigVehicular</c> es obligatorio y pertenece al catálogo
/// SAT c_ConfigAutotransporte: valores como <c>T3P2</c>, <c>T3S3</c>, <c>T3S2R4</c>,
/// etc. No validamos el catálogo contra un dato duro; solo se exige que el valor
/// no esté vacío.
/// </summary>
public sealed class ReglaCartaPorteConfigVehicular : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-AUT-007";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: ConfigVehicular del vehículo es obligatorio.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Same precondition as AplicaA: Traslado and CartaPorte are non-null, and the nested
        // vehicle nodes are assumed present.
        var iv = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte.IdentificacionVehicular;
        // Whitespace-only counts as empty. Any other text passes, because the catalog itself is
        // not checked.
        if (!string.IsNullOrWhiteSpace(iv.ConfigVehicular))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "ConfigVehicular del vehículo es obligatorio (Carta Porte 3.1).",
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:IdentificacionVehicular/@ConfigVehicular",
            new Dictionary<string, object?>
            {
                ["configVehicular"] = iv.ConfigVehicular ?? "(null)",
            });
    }
}
