/*
 * Compares the declared NumTotalMercancias with the number of Mercancia entries in the Carta Porte
 * Mercancias section and fails on any mismatch. It runs only after AplicaA confirms a traslado
 * with the complement. An empty list declared as 0 passes here, because emptiness is left to the
 * rule that requires at least one item.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, <c>NumTotalMercancias</c> declarado en la sección Mercancias debe
/// coincidir con el conteo real de <c>Mercancia</c> hijos.
/// </summary>
public sealed class ReglaCartaPorteNumTotalMercancias : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-004";
    public string Descripcion => "Carta Porte: NumTotalMercancias debe coincidir con el conteo real de mercancías.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        MercanciasDto mercancias = ctx.Traslado!.CartaPorte!.Mercancias;

        int conteoReal    = mercancias.Mercancias.Count;
        int declarado     = mercancias.NumTotalMercancias;

        // This is exact integer equality in both directions: 3 declared with 2 items fails, and 1
        // declared with 2 items fails too.
        if (declarado == conteoReal)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Both the declared and the counted numbers go into datos so the caller can show the
        // difference.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"NumTotalMercancias={declarado} no coincide con el conteo real ({conteoReal}).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/@NumTotalMercancias",
            datos: new Dictionary<string, object?>
            {
                ["numTotalMercancias"] = declarado,
                ["conteoReal"]         = conteoReal,
            });
    }
}
