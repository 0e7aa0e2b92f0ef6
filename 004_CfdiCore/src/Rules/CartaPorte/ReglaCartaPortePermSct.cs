/*
 * Requires the PermSCT attribute of the Autotransporte node in a Carta Porte traslado to be
 * non-blank; its content is not checked in any other way. Validar runs after AplicaA has confirmed
 * the complement.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, el atributo <c>PermSCT</c> del autotransporte es obligatorio.
/// </summary>
public sealed class ReglaCartaPortePermSct : IReglaSat
{
    public string Codigo => "CFDI40-CP-AUT-001";
    public string Descripcion => "Carta Porte: PermSCT del autotransporte es obligatorio.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        AutotransporteDto auto = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte;

        // Null, empty and whitespace-only values all fail.
        if (!string.IsNullOrWhiteSpace(auto.PermSCT))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // datos records '(null)' when the attribute is missing and the blank value as read
        // otherwise, so a missing attribute can be told apart from an empty one.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: "PermSCT del autotransporte es obligatorio (Carta Porte 3.1).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/@PermSCT",
            datos: new Dictionary<string, object?>
            {
                ["permSct"] = auto.PermSCT ?? "(null)",
            });
    }
}
