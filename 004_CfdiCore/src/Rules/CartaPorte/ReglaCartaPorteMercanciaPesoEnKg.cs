/*
 * Rejects a Carta Porte traslado when any Mercancia has a PesoEnKg of zero or less. AplicaA limits
 * the rule to traslado documents that carry the complement, and Validar assumes that check has
 * passed. The loop stops at the first offending item, so once one fails the later items are not
 * examined.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, cada <c>Mercancia.PesoEnKg</c> debe ser estrictamente mayor que cero.
/// </summary>
public sealed class ReglaCartaPorteMercanciaPesoEnKg : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-007";
    public string Descripcion => "Carta Porte: el PesoEnKg de cada mercancía debe ser mayor que cero.";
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
            decimal peso = mercancias[i].PesoEnKg;
            // Zero fails as well as negatives: PesoEnKg=0 gives a failure, while 0.001 passes.
            if (peso <= 0m)
            {
                // The message reports the one-based position and datos the zero-based index. For a
                // first item weighing -2, the message reads '#1' and indiceMercancia is 0.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje: $"Mercancía #{i + 1}: PesoEnKg={peso} debe ser mayor que cero.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@PesoEnKg",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceMercancia"] = i,
                        ["pesoEnKg"] = peso,
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
