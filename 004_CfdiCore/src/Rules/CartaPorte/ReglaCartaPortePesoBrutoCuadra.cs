/*
 * Adds up PesoEnKg over all Mercancia entries and compares the total with the declared
 * PesoBrutoTotal. The comparison uses ToleranciaDecimal.AproximadamenteIgual instead of exact
 * equality. The rule runs only after AplicaA confirms a Carta Porte traslado.
 */
using System.Collections.Generic;
using System.Linq;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, <c>PesoBrutoTotal</c> declarado en la sección Mercancias debe coincidir
/// con la suma de los <c>PesoEnKg</c> de todas las mercancías.
/// </summary>
public sealed class ReglaCartaPortePesoBrutoCuadra : IReglaSat
{
    public string Codigo => "CFDI40-CP-MER-003";
    public string Descripcion => "Carta Porte: PesoBrutoTotal debe cuadrar con la suma de PesoEnKg de las mercancías.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        MercanciasDto mercancias = ctx.Traslado!.CartaPorte!.Mercancias;

        // Decimal addition is checked, so a sum that overflows throws OverflowException instead of
        // wrapping. With no items the sum is 0. For example, items of 10.5 and 4.5 give 15.0,
        // which is then compared with the declared total.
        decimal sumaPesos = mercancias.Mercancias.Sum(x => x.PesoEnKg);

        // ToleranciaDecimal decides how close the two values must be to count as equal.
        if (ToleranciaDecimal.AproximadamenteIgual(mercancias.PesoBrutoTotal, sumaPesos))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Both the declared total and the computed sum go into datos.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"PesoBrutoTotal={mercancias.PesoBrutoTotal} no cuadra con la suma de PesoEnKg ({sumaPesos}).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/@PesoBrutoTotal",
            datos: new Dictionary<string, object?>
            {
                ["pesoBrutoTotal"] = mercancias.PesoBrutoTotal,
                ["sumaPesos"]      = sumaPesos,
            });
    }
}
