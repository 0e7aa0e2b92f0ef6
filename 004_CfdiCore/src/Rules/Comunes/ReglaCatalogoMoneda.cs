/*
 * Checks that the currency key of a Factura, Traslado or Documento is in force in c_Moneda on the
 * document date. ExtraerInfo supplies the key and the date to both AplicaA and Validar, and
 * Validar relies on AplicaA having been checked first. A failure uses one message for both an
 * unknown key and an out-of-force key, because no Existe lookup is made. The details carry only
 * the currency.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CAT-003: La moneda (Moneda del comprobante) debe existir en c_Moneda.
/// </summary>
public sealed class ReglaCatalogoMoneda : IReglaSat
{
    private readonly ICatalogoMoneda _catalogo;

    public ReglaCatalogoMoneda(ICatalogoMoneda catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-COM-CAT-003";
    public string Descripcion => "La clave Moneda del comprobante debe existir en el catálogo c_Moneda vigente.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    public bool AplicaA(ContextoCfdi ctx) => ExtraerInfo(ctx) is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // AplicaA lets through only the types ExtraerInfo reads (Pago has no case), so Value holds.
        var info = ExtraerInfo(ctx)!.Value;
        if (_catalogo.EsVigente(info.moneda, info.fecha))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"La moneda '{info.moneda}' no existe o no es vigente en c_Moneda al {info.fecha:yyyy-MM-dd}.",
            null,
            new Dictionary<string, object> { ["moneda"] = info.moneda! });
    }

    private static (string? moneda, DateTime fecha)? ExtraerInfo(ContextoCfdi ctx)
    {
        // Pago documents have no case and fall through to null, so the rule never applies to them.
        // A present Factura, Traslado or Documento applies even when its Moneda is null.
        return ctx.Tipo switch
        {
            TipoComprobante.Factura when ctx.Factura is { } f => (f.Moneda, f.Fecha),
            TipoComprobante.Traslado when ctx.Traslado is { } t => (t.Moneda, t.Fecha),
            TipoComprobante.Documento when ctx.Documento is { } d => (d.Moneda, d.Fecha),
            _ => null,
        };
    }
}
