/*
 * Walks the CCE mercancías in order and checks each non-blank UnidadAduana in two steps. First,
 * the unit must exist in the customs-unit catalog. Second, when the mercancía has a fracción
 * arancelaria, the unit must equal that fracción's UMT from the tariff catalog. The first
 * mercancía failing either step ends the rule.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE167: UnidadAduana debe estar en c_UnidadAduana; y si la mercancía trae fracción,
/// UnidadAduana debe coincidir con la UMT de c_FraccionArancelaria.
/// Codigo: CFDI40-CCE-167.
/// </summary>
public sealed class ReglaUnidadAduanaEnCatalogo : IReglaSat
{
    private readonly ICatalogoUnidadAduana _catUA;
    private readonly ICatalogoFraccionArancelaria _catFr;

    /// <summary>
    /// Both catalogs are required; a null argument throws ArgumentNullException at construction
    /// instead of failing later in Validar.
    /// </summary>
    public ReglaUnidadAduanaEnCatalogo(ICatalogoUnidadAduana catUA, ICatalogoFraccionArancelaria catFr)
    {
        ArgumentNullException.ThrowIfNull(catUA);
        ArgumentNullException.ThrowIfNull(catFr);
        _catUA = catUA;
        _catFr = catFr;
    }

    public string Codigo => "CFDI40-CCE-167";

    public string Descripcion => "UnidadAduana debe existir en c_UnidadAduana y, si la mercancía tiene fracción, coincidir con la UMT de la fracción.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        foreach (var m in cce.Mercancias)
        {
            // A blank UnidadAduana is skipped, not reported.
            if (string.IsNullOrWhiteSpace(m.UnidadAduana)) continue;

            // Existence is checked first, so an unknown unit is reported as missing from the
            // catalog even if it also differs from the UMT.
            if (!_catUA.Existe(m.UnidadAduana))
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"La UnidadAduana '{m.UnidadAduana}' de la mercancía '{m.NoIdentificacion}' no existe en c_UnidadAduana.",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = m.NoIdentificacion, ["unidadAduana"] = m.UnidadAduana });

            // The match against the UMT is ordinal string equality, and a blank fracción skips it.
            // On a mismatch Umt is called again to build the message.
            if (!string.IsNullOrWhiteSpace(m.FraccionArancelaria) && _catFr.Umt(m.FraccionArancelaria!) != m.UnidadAduana)
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"La UnidadAduana '{m.UnidadAduana}' de la mercancía '{m.NoIdentificacion}' no coincide con la UMT de la fracción '{m.FraccionArancelaria}' ('{_catFr.Umt(m.FraccionArancelaria!)}').",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = m.NoIdentificacion, ["unidadAduana"] = m.UnidadAduana, ["fraccionArancelaria"] = m.FraccionArancelaria });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
