/*
 * Fails a Carta Porte traslado whose Mercancias section holds no Mercancia entries. Validar runs
 * only after AplicaA has confirmed the complement exists. It checks the real list length, not the
 * declared NumTotalMercancias, which a separate rule compares.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: la sección <c>Mercancias</c> del complemento Carta Porte debe contener al menos una mercancía.
/// </summary>
public sealed class ReglaCartaPorteMercanciasNoVacia : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-001";
    public string Descripcion => "Carta Porte: la sección Mercancias debe tener al menos una mercancía.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        MercanciasDto mercancias = ctx.Traslado!.CartaPorte!.Mercancias;

        // A list count is never negative, so this passes for one or more items and the failure
        // path is reached only with an empty list.
        if (mercancias.Mercancias.Count >= 1)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // On this path numMercancias in datos is always 0.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: "La sección Mercancias del complemento Carta Porte no tiene mercancías.",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias",
            datos: new Dictionary<string, object?>
            {
                ["numMercancias"] = mercancias.Mercancias.Count,
            });
    }
}
