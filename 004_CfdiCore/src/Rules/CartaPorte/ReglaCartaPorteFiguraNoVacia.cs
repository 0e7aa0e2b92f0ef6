/*
 * Fails a transfer CFDI with Carta Porte at Fatal severity when its FiguraTransporte section holds
 * no TiposFigura entries. Validar relies on AplicaA having passed, because it dereferences
 * Traslado and CartaPorte with the null-forgiving operator.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteFiguraNoVacia : IReglaSat
{ 
    public string Codigo => "CFDI40-CP-FIG-001";
    public string Descripcion => "Carta Porte: la sección FiguraTransporte debe tener al menos una figura.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var figuras = ctx.Traslado!.CartaPorte!.FiguraTransporte;
        // Any single entry satisfies this rule, whatever its TipoFigura value; the operator check
        // is done by the "01" rule. On failure, numFiguras is always 0.
        if (figuras.TiposFigura.Count >= 1)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "La sección FiguraTransporte del complemento Carta Porte no tiene figuras.",
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:FiguraTransporte",
            new Dictionary<string, object?> { ["numFiguras"] = figuras.TiposFigura.Count });
    }
}
