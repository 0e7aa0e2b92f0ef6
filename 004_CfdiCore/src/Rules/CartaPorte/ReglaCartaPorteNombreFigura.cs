/*
 * Requires a non-blank NombreFigura no longer than MaxLen for each transport figure in
 * FiguraTransporte that carries a non-blank RFCFigura. Figures without an RFC are skipped
 * entirely, so their names are never checked. Validar relies on AplicaA having confirmed the Carta
 * Porte complement and returns at the first figure that breaks the rule.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, si una figura tiene <c>RFCFigura</c> debe tener también <c>NombreFigura</c>
/// (máximo 254 caracteres).
/// </summary>
public sealed class ReglaCartaPorteNombreFigura : IReglaSat
{
    /// <summary>
    /// The limit is measured as .NET string length in UTF-16 code units: a name of 254 passes and
    /// one of 255 fails.
    /// </summary>
    private const int MaxLen = 254;

    public string Codigo => "CFDI40-CP-FIG-005";

    public string Descripcion =>
        "Carta Porte: si una figura tiene RFCFigura debe tener NombreFigura (máx. 254 caracteres).";

    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        IReadOnlyList<TipoFiguraDto> figuras = ctx.Traslado!.CartaPorte!.FiguraTransporte.TiposFigura;

        for (int i = 0; i < figuras.Count; i++)
        {
            TipoFiguraDto fig = figuras[i];

            // An RFC made only of whitespace counts as absent, so that figure is not checked.
            if (!string.IsNullOrWhiteSpace(fig.RFCFigura))
            {
                // The null-forgiving Length access is reached only when IsNullOrWhiteSpace
                // returned false, so NombreFigura is non-null at that point.
                bool nombreInvalido = string.IsNullOrWhiteSpace(fig.NombreFigura)
                                      || fig.NombreFigura!.Length > MaxLen;
                if (nombreInvalido)
                {
                    // The message does not say whether the name was empty or too long. datos
                    // carries the name as read, or '(null)' when it is missing.
                    return ResultadoRegla.Falla(
                        Codigo,
                        SeveridadPorDefecto,
                        mensaje: $"Figura #{i + 1}: tiene RFCFigura='{fig.RFCFigura}' pero NombreFigura " +
                                 $"es inválido (vacío o > {MaxLen} caracteres).",
                        xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:FiguraTransporte/cartaporte31:TiposFigura/@NombreFigura",
                        datos: new Dictionary<string, object?>
                        {
                            ["indiceFigura"]  = i,
                            ["nombreFigura"]  = fig.NombreFigura ?? "(null)",
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
