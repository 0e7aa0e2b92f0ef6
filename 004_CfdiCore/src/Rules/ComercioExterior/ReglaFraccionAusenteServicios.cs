/*
 * Rejects a FraccionArancelaria on any CCE mercancía that ServicioCce.EsServicio classifies as a
 * service, stopping at the first offender. It makes the same helper calls as
 * ReglaFraccionRequerida. On the same invoice, the two rules therefore split mercancías into those
 * that must omit a fraction and those that must carry one.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-159: Mercancía de servicio (UnidadAduana "99" o concepto con ClaveUnidad "E48")
/// no debe tener FraccionArancelaria.
/// </summary>
[ReglaSat("CFDI40-CCE-159")]
public sealed class ReglaFraccionAusenteServicios : IReglaSat
{
    public string Codigo => "CFDI40-CCE-159";
    public string Descripcion => "Una mercancía de servicio (UnidadAduana '99' o ClaveUnidad 'E48') no debe declarar FraccionArancelaria.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var cce = f.ComercioExterior;
        // This is computed once per call and passed to every EsServicio check, rather than rebuilt
        // for each mercancía.
        var clavePorId = ServicioCce.ClaveUnidadPorId(f);

        foreach (var m in cce.Mercancias)
        {
            // A blank or whitespace fraction counts as absent, so a service with
            // FraccionArancelaria "  " passes.
            if (ServicioCce.EsServicio(m, clavePorId) && !string.IsNullOrWhiteSpace(m.FraccionArancelaria))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"La mercancía de servicio '{m.NoIdentificacion}' no debe declarar FraccionArancelaria ('{m.FraccionArancelaria}').",
                    datos: new Dictionary<string, object?>
                    {
                        ["noIdentificacion"] = m.NoIdentificacion,
                        ["fraccionArancelaria"] = m.FraccionArancelaria
                    });
            }
        }

        // This is reached when no mercancía fails, including when Mercancias is empty.
        return ResultadoRegla.Ok(Codigo);
    }
}
