/*
 * Fails an invoice or document whose Moneda is XXX when it still carries a TipoCambio. Other
 * currencies and other comprobante kinds are not checked. AplicaA and Validar both read the pair
 * through ExtraerInfo, so Validar depends on AplicaA having matched first.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

public sealed class ReglaTipoCambioAusenteSiXxx : IReglaSat
{
    public string Codigo => "CFDI40-COM-MON-003";
    public string Descripcion => "Cuando Moneda = XXX, TipoCambio debe estar ausente.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The property pattern is false for a null tuple. Contexts without the matching model, or with
    /// any other currency, therefore skip the rule. The comparison with XXX is exact and
    /// case-sensitive.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ExtraerInfo(ctx) is { Moneda: "XXX" };

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var info = ExtraerInfo(ctx)!.Value;
        if (info.TipoCambio is null) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Para Moneda 'XXX', TipoCambio debe estar ausente; se encontró '{info.TipoCambio}'.",
            null,
            new Dictionary<string, object>
            {
                ["moneda"] = info.Moneda,
                ["tipoCambio"] = info.TipoCambio.Value.ToString()
            });
    }

    /// <summary>
    /// Only the Factura and Documento kinds yield a value, and only when their model is present.
    /// Any other kind, or a missing model, gives null.
    /// </summary>
    private static (string Moneda, decimal? TipoCambio)? ExtraerInfo(ContextoCfdi ctx)
        => ctx.Tipo switch
        {
            TipoComprobante.Factura when ctx.Factura is not null => (ctx.Factura.Moneda, ctx.Factura.TipoCambio),
            TipoComprobante.Documento when ctx.Documento is not null => (ctx.Documento.Moneda, ctx.Documento.TipoCambio),
            _ => null
        };
}
