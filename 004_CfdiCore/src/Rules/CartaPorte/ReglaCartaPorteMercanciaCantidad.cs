/*
 * Requires each Carta Porte goods item to have a Cantidad greater than zero. It scans in order and
 * fails on the first item that does not, putting that item's index and quantity in the result
 * details.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMercanciaCantidad : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-006";
    public string Descripcion => "Carta Porte: la Cantidad de cada mercancía debe ser mayor que cero.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (var i = 0; i < mercancias.Count; i++)
        {
            var cant = mercancias[i].Cantidad;
            // The comparison with the literal 0m is strict, so 0 and any negative value fail while
            // 0.001 passes. Example: quantities 5, 0 and -2 fail at index 1, reported as Mercancía
            // #2 with Cantidad=0.
            if (cant > 0m) continue;

            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Mercancía #{i + 1}: Cantidad={cant} debe ser mayor que cero.",
                "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@Cantidad",
                new Dictionary<string, object?> { ["indiceMercancia"] = i, ["cantidad"] = cant });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
