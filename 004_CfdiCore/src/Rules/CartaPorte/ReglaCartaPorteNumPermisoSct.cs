/*
 * Requires the NumPermisoSCT of the Autotransporte node to be non-blank and at most 50 characters.
 * Once AplicaA has confirmed a Carta Porte traslado, Validar reads Mercancias.Autotransporte
 * directly. It reports one failure that covers both missing and overlong values.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, <c>NumPermisoSCT</c> del autotransporte es obligatorio y debe
/// tener entre 1 y 50 caracteres.
/// </summary>
public sealed class ReglaCartaPorteNumPermisoSct : IReglaSat
{
    public string Codigo => "CFDI40-CP-AUT-002";
    public string Descripcion =>
        "Carta Porte: NumPermisoSCT del autotransporte es obligatorio (1–50 caracteres).";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        AutotransporteDto auto = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte;

        // Null, empty and whitespace-only values skip straight to the failure.
        if (!string.IsNullOrWhiteSpace(auto.NumPermisoSCT))
        {
            int len = auto.NumPermisoSCT!.Length;
            // Length is measured only after the non-blank check: a 50-character permit passes and
            // a 51-character one fails.
            if (len >= 1 && len <= 50)
            {
                return ResultadoRegla.Ok(Codigo);
            }
        }

        // A null permit shows as empty quotes in the message and as '(null)' in datos.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"NumPermisoSCT='{auto.NumPermisoSCT}' es obligatorio y debe tener entre 1 y 50 caracteres.",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/@NumPermisoSCT",
            datos: new Dictionary<string, object?>
            {
                ["numPermisoSct"] = auto.NumPermisoSCT ?? "(null)",
            });
    }
}
