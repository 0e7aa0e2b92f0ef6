/*
 * Rejects a Carta Porte traslado when any Mercancia has a ValorMercancia of zero or less,
 * following the same flow as the PesoEnKg rule. Validar assumes AplicaA has confirmed Traslado and
 * CartaPorte, walks the goods in order and returns at the first bad value, so later items go
 * unchecked.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, cada <c>Mercancia.ValorMercancia</c> debe ser estrictamente mayor que cero.
/// </summary>
public sealed class ReglaCartaPorteMercanciaValor : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-008";
    public string Descripcion => "Carta Porte: el ValorMercancia de cada mercancía debe ser mayor que cero.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        IReadOnlyList<MercanciaDto> mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (int i = 0; i < mercancias.Count; i++)
        {
            decimal valor = mercancias[i].ValorMercancia;
            // The comparison is strict, so a value of exactly 0 fails while 0.01 passes.
            if (valor <= 0m)
            {
                // The message counts items from one and datos from zero. A failing second item
                // gives '#2' in the message and valorMercancia holds the decimal as read.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje: $"Mercancía #{i + 1}: ValorMercancia={valor} debe ser mayor que cero.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@ValorMercancia",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceMercancia"] = i,
                        ["valorMercancia"] = valor,
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
