/*
 * Fails a Carta Porte traslado whose declared PesoBrutoTotal is zero or negative. Only the
 * declared value is checked here; a separate rule checks whether it matches the item weights.
 * Validar assumes AplicaA has already confirmed the complement.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, el atributo <c>PesoBrutoTotal</c> de la sección Mercancias debe ser
/// estrictamente mayor que cero.
/// </summary>
public sealed class ReglaCartaPortePesoBrutoPositivo : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-002";
    public string Descripcion => "Carta Porte: PesoBrutoTotal debe ser mayor que cero.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        MercanciasDto mercancias = ctx.Traslado!.CartaPorte!.Mercancias;

        // The comparison is strict, so 0 fails while 0.01 passes.
        if (mercancias.PesoBrutoTotal > 0m)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The declared value goes into datos as read, including negatives.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"PesoBrutoTotal={mercancias.PesoBrutoTotal} debe ser mayor que cero.",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/@PesoBrutoTotal",
            datos: new Dictionary<string, object?>
            {
                ["pesoBrutoTotal"] = mercancias.PesoBrutoTotal,
            });
    }
}
