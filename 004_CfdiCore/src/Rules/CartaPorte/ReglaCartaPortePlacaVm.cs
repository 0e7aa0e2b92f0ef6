/*
 * Validates the vehicle plate PlacaVM in a Carta Porte traslado against a source-generated regular
 * expression. A null plate is replaced by an empty string before matching, so it fails the length
 * bound and is reported as empty. Validar runs only after AplicaA confirms the complement.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, <c>PlacaVM</c> debe tener entre 5 y 7 caracteres y no contener
/// espacios ni guiones.
/// </summary>
public sealed partial class ReglaCartaPortePlacaVm : IReglaSat
{
    /// <summary>
    /// The pattern is anchored and allows 5 to 7 characters, none of them whitespace or a hyphen.
    /// 'ABC1234' and 'ABC12' match, 'AB-123' and 'ABC 12' fail, and 'ABCD' fails on length.
    /// </summary>
    [GeneratedRegex(@"^[^\s-]{5,7}$")]
    private static partial Regex FormatoPlaca();

    public string Codigo => "CFDI40-CP-AUT-003";
    public string Descripcion => "Carta Porte: PlacaVM debe ser 5–7 caracteres sin espacios ni guiones.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        string placa = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte.IdentificacionVehicular.PlacaVM
                       ?? string.Empty;

        // The generated regex is built at compile time and shared across calls.
        if (FormatoPlaca().IsMatch(placa))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // datos holds the plate after null replacement, so a missing plate appears as an empty
        // string.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"PlacaVM='{placa}' debe ser 5–7 caracteres sin espacios ni guiones.",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:IdentificacionVehicular/@PlacaVM",
            datos: new Dictionary<string, object?>
            {
                ["placaVm"] = placa,
            });
    }
}
