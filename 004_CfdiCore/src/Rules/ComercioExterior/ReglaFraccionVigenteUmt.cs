/*
 * Validates each declared FraccionArancelaria of the CCE mercancías against an injected tariff
 * catalog, in three ordered checks. First the fraction must exist, then it must be valid at the
 * invoice date, then the catalog UMT must match the mercancía's UnidadAduana. The first failing
 * check on the first failing mercancía ends the run with a message naming that check, so one call
 * reports at most one problem.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-161: La fracción arancelaria debe existir en c_FraccionArancelaria,
/// ser vigente a la fecha del comprobante, y su UMT debe coincidir con la UnidadAduana
/// declarada en la mercancía.
/// </summary>
[ReglaSat("CFDI40-CCE-161")]
public sealed class ReglaFraccionVigenteUmt : IReglaSat
{
    private readonly ICatalogoFraccionArancelaria _catFr;

    public ReglaFraccionVigenteUmt(ICatalogoFraccionArancelaria catFr)
    {
        ArgumentNullException.ThrowIfNull(catFr);
        _catFr = catFr;
    }

    public string Codigo => "CFDI40-CCE-161";
    public string Descripcion =>
        "FraccionArancelaria debe existir en c_FraccionArancelaria, estar vigente a la fecha del comprobante, y su UMT debe coincidir con la UnidadAduana.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var cce = f.ComercioExterior;
        // The invoice Fecha is the single reference date for the validity check of every
        // mercancía.
        var fecha = f.Fecha;

        foreach (var m in cce.Mercancias)
        {
            var fraccion = m.FraccionArancelaria;
            // Mercancías without a fraction are skipped, so an empty fraction never fails here.
            // Requiring one is the job of ReglaFraccionRequerida.
            if (string.IsNullOrWhiteSpace(fraccion)) continue;

            // Existence is checked first, so EsVigente and Umt are only asked about fractions the
            // catalog knows.
            if (!_catFr.Existe(fraccion))
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"La FraccionArancelaria '{fraccion}' de la mercancía '{m.NoIdentificacion}' no existe en c_FraccionArancelaria.",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = m.NoIdentificacion, ["fraccionArancelaria"] = fraccion });

            if (!_catFr.EsVigente(fraccion, fecha))
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"La FraccionArancelaria '{fraccion}' de la mercancía '{m.NoIdentificacion}' no es vigente al {fecha:yyyy-MM-dd}.",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = m.NoIdentificacion, ["fraccionArancelaria"] = fraccion });

            // With a blank UnidadAduana, the UMT comparison is skipped, and the mercancía passes
            // once its fraction exists and is current.
            if (!string.IsNullOrWhiteSpace(m.UnidadAduana))
            {
                var umt = _catFr.Umt(fraccion);
                // This is plain ordinal string equality, with no trimming or padding, so a catalog
                // UMT of "06" against a UnidadAduana of "6" fails.
                if (umt != m.UnidadAduana)
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"La UMT de la FraccionArancelaria '{fraccion}' ('{umt}') no coincide con la UnidadAduana '{m.UnidadAduana}' de la mercancía '{m.NoIdentificacion}'.",
                        datos: new Dictionary<string, object?>
                        {
                            ["noIdentificacion"] = m.NoIdentificacion,
                            ["fraccionArancelaria"] = fraccion,
                            ["unidadAduana"] = m.UnidadAduana
                        });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
