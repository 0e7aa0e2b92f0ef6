/*
 * Requires the PesoBrutoVehicular of the vehicle identification under Autotransporte to be
 * strictly positive. AplicaA confirms only Traslado and CartaPorte, so Validar must not run unless
 * it returned true. The deeper Mercancias, Autotransporte and IdentificacionVehicular nodes are
 * read without checks.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, <c>PesoBrutoVehicular</c> de la identificación vehicular debe ser
/// estrictamente mayor que cero.
/// </summary>
public sealed class ReglaCartaPortePesoBrutoVehicular : IReglaSat
{
    public string Codigo => "CFDI40-CP-AUT-005";
    public string Descripcion => "Carta Porte: PesoBrutoVehicular debe ser mayor que cero.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        IdentificacionVehicularDto idv = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte.IdentificacionVehicular;

        // Zero fails, as does any negative value, while 1.5 passes.
        if (idv.PesoBrutoVehicular > 0m)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The failing weight goes into datos as read, so a caller can tell zero from a negative
        // value.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"PesoBrutoVehicular={idv.PesoBrutoVehicular} debe ser mayor que cero.",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:IdentificacionVehicular/@PesoBrutoVehicular",
            datos: new Dictionary<string, object?>
            {
                ["pesoBrutoVehicular"] = idv.PesoBrutoVehicular,
            });
    }
}
