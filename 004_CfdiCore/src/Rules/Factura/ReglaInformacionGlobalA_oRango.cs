/*
 * Accepts InformacionGlobal.Año only when it equals the current year or the year before. The year
 * comes from a clock delegate that defaults to the local DateTime.Now and can be replaced through
 * the second constructor.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IG-003: InformacionGlobal.Año debe ser el año en curso o el inmediato anterior,
/// según el reloj inyectado (por defecto, el reloj local del servidor).
/// </summary>
public sealed class ReglaInformacionGlobalAñoRango : IReglaSat
{
    /// <summary>
    /// The clock is read once per Validar call, and injecting a fixed delegate makes the accepted
    /// range predictable.
    /// </summary>
    private readonly Func<DateTime> _ahora;

    public ReglaInformacionGlobalAñoRango()
        : this(() => DateTime.Now)
    {
    }

    public ReglaInformacionGlobalAñoRango(Func<DateTime> ahora)
    {
        ArgumentNullException.ThrowIfNull(ahora);
        _ahora = ahora;
    }

    public string Codigo => "CFDI40-F-IG-003";
    public string Descripcion => "InformacionGlobal.Año debe ser el año en curso o el inmediato anterior.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null && ctx.Factura.InformacionGlobal is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var ig = ctx.Factura!.InformacionGlobal!;
        var añoActual = _ahora().Year;
        // The window is exactly two years: if the clock reports year Y, only Y − 1 and Y pass,
        // while Y + 1 or Y − 2 fail.
        var añoMin = añoActual - 1;

        if (ig.Año == añoActual || ig.Año == añoMin)
            return ResultadoRegla.Ok(Codigo);

        // The data repeats both bounds under añoMinimo and añoMaximo, so the accepted window is
        // visible without consulting the clock.
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"InformacionGlobal.Año={ig.Año} fuera del rango permitido [{añoMin}, {añoActual}].",
            "/cfdi:Comprobante/cfdi:InformacionGlobal/@Año",
            new Dictionary<string, object?>
            {
                ["año"] = ig.Año,
                ["añoActual"] = añoActual,
                ["añoMinimo"] = añoMin,
                ["añoMaximo"] = añoActual,
            });
    }
}
