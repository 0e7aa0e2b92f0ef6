/*
 * Checks the Placa of each Remolque under Autotransporte against a pattern that limits its length
 * and forbids the pipe. A missing Remolques list passes, and so does an empty one, because the
 * loop never runs. Validar assumes AplicaA has confirmed the Carta Porte complement and returns at
 * the first trailer whose plate fails.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, cada <c>Remolque.Placa</c> debe tener entre 3 y 30 caracteres
/// y no contener el carácter pipe <c>|</c> (patrón permisivo: rechaza pipe, no vacíos).
/// </summary>
public sealed class ReglaCartaPorteRemolquePlaca : IReglaSat
{
    /// <summary>3–30 caracteres, sin el carácter &#124;.</summary>
    private static readonly Regex Patron = new(@"^[^|]{3,30}$", RegexOptions.Compiled);

    public string Codigo => "CFDI40-CP-REM-003";
    public string Descripcion => "Carta Porte: cada Remolque.Placa sin '|', longitud 3–30 (patrón permisivo).";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        IReadOnlyList<RemolqueDto>? remolques = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte.Remolques;

        // Trailers are optional, so a null list is accepted without looking any further.
        if (remolques is null)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        for (int i = 0; i < remolques.Count; i++)
        {
            // A null plate becomes an empty string, which falls short of the three-character
            // minimum and fails.
            string placa = remolques[i].Placa ?? "";
            // Only the pipe and the length are checked, so spaces and hyphens are accepted. Three
            // spaces pass, 'AB' fails on length and 'AB|12' fails on the pipe.
            if (!Patron.IsMatch(placa))
            {
                // indiceRemolque is zero-based while the message counts from one: the second
                // trailer gives '#2' and index 1.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje:
                        $"Remolque #{i + 1}: Placa=\"{placa}\" inválida (sin '|', longitud 3–30).",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:Remolques/cartaporte31:Remolque/@Placa",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceRemolque"] = i,
                        ["placa"]          = placa,
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
