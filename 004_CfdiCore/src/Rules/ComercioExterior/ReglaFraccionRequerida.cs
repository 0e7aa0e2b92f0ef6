using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-160: Mercancía de bienes (no servicio) DEBE tener FraccionArancelaria.
/// La regla aplica sobre cada mercancía, no por concepto, y determina servicio por
/// (UnidadAduana=="99") OR (clave de unidad SAT del concepto asociado == "E48").
/// </summary>
[ReglaSat("CFDI40-CCE-160")]
public sealed class ReglaFraccionRequerida : IReglaSat
{
    public string Codigo => "CFDI40-CCE-160";
    public string Descripcion => "Una mercancía que no es servicio debe declarar FraccionArancelaria.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var cce = f.ComercioExterior;
        // Shares the same service test as CFDI40-CCE-159, so the two rules split every mercancía:
        // services must omit the fracción, goods must declare it.
        var clavePorId = ServicioCce.ClaveUnidadPorId(f);

        foreach (var m in cce.Mercancias)
        {
            // Whitespace counts as missing. The loop fails on the first offending good, so the
            // datos name a single NoIdentificacion.
            if (!ServicioCce.EsServicio(m, clavePorId) && string.IsNullOrWhiteSpace(m.FraccionArancelaria))
            {
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"La mercancía '{m.NoIdentificacion}' (no es servicio) debe declarar FraccionArancelaria.",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = m.NoIdentificacion });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
