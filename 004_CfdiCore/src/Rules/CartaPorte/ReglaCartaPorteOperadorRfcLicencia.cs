/*
 * Checks that every figure whose TipoFigura is exactly '01' has an RFC accepted by
 * FormatosRfc.EsValido and a non-blank NumLicencia. Figures of any other type are skipped. Validar
 * depends on AplicaA having confirmed the Carta Porte complement and returns at the first operator
 * that fails either check.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Comunes;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, cada operador (<c>TipoFigura=01</c>) debe tener <c>RFCFigura</c>
/// válido y <c>NumLicencia</c> no vacío.
/// </summary>
public sealed class ReglaCartaPorteOperadorRfcLicencia : IReglaSat
{
    public string Codigo => "CFDI40-CP-FIG-004";
    public string Descripcion => "Carta Porte: cada operador (TipoFigura '01') debe tener RFCFigura válido y NumLicencia.";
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
            // This is an ordinal string comparison, so '1', ' 01' or a null type are not treated
            // as operators and are skipped.
            if (fig.TipoFigura != "01")
            {
                continue;
            }

            // Both checks run before the decision, so the failure carries the RFC and the licence
            // together whichever one was wrong.
            bool rfcOk     = FormatosRfc.EsValido(fig.RFCFigura);
            bool licenciaOk = !string.IsNullOrWhiteSpace(fig.NumLicencia);

            if (!rfcOk || !licenciaOk)
            {
                // The XPath points at TiposFigura without a position. indiceFigura in datos is
                // zero-based while the message counts from one. Null values appear empty in the
                // message and as '(null)' in datos.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje: $"Figura #{i + 1} (operador): RFCFigura='{fig.RFCFigura}' debe tener formato " +
                             $"válido y NumLicencia='{fig.NumLicencia}' no puede estar vacío.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:FiguraTransporte/cartaporte31:TiposFigura",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceFigura"] = i,
                        ["rfcFigura"]    = fig.RFCFigura ?? "(null)",
                        ["numLicencia"]  = fig.NumLicencia ?? "(null)",
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
