/*
 * Narrower sibling of CCE-159: flags a mercancía whose UnidadAduana is exactly "99" and that still
 * declares a FraccionArancelaria. It ignores the unit keys of the concepts. The loop returns on
 * the first such mercancía, so later ones are not reported in the same call.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-170: Si <c>UnidadAduana == "99"</c> (mercancía de servicio), NO debe tener
/// <c>FraccionArancelaria</c>.
/// </summary>
[ReglaSat("CFDI40-CCE-170")]
public sealed class ReglaFraccionAusenteUnidad99 : IReglaSat
{
    public string Codigo => "CFDI40-CCE-170";
    public string Descripcion => "Si UnidadAduana es '99' (servicios), la mercancía no debe declarar FraccionArancelaria.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        foreach (var m in cce.Mercancias)
        {
            // The match is an ordinal string comparison, so "99" triggers the check but " 99" or
            // "099" do not. A whitespace-only fraction is treated as missing.
            if (m.UnidadAduana == "99" && !string.IsNullOrWhiteSpace(m.FraccionArancelaria))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"La mercancía '{m.NoIdentificacion}' con UnidadAduana '99' (servicio) no debe declarar FraccionArancelaria ('{m.FraccionArancelaria}').",
                    datos: new Dictionary<string, object?>
                    {
                        ["noIdentificacion"] = m.NoIdentificacion,
                        ["fraccionArancelaria"] = m.FraccionArancelaria
                    });
            }
        }

        // This is also the result when Mercancias is empty.
        return ResultadoRegla.Ok(Codigo);
    }
}
