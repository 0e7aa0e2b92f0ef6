/*
 * Requires at least one FiguraTransporte entry whose TipoFigura is exactly "01" on transfer CFDIs
 * that carry Carta Porte. On failure it lists the types that are present, so the caller can see
 * what was sent instead.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteFiguraOperador : IReglaSat
{
    public string Codigo => "CFDI40-CP-FIG-002";
    public string Descripcion => "Carta Porte: debe existir al menos una figura tipo '01' (operador).";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var figuras = ctx.Traslado!.CartaPorte!.FiguraTransporte;
        // The match is ordinal and exact, so "1" or " 01" does not count. An empty list fails here
        // as well as in the non-empty rule.
        if (figuras.TiposFigura.Any(x => x.TipoFigura == "01"))
            return ResultadoRegla.Ok(Codigo);

        // The types are joined with commas in document order, for example "02,03". An empty list
        // gives an empty string, which the message shows as [].
        var tiposPresentes = string.Join(",", figuras.TiposFigura.Select(x => x.TipoFigura));
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"FiguraTransporte requiere al menos un operador (TipoFigura='01'). Tipos presentes: [{tiposPresentes}].",
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:FiguraTransporte/cartaporte31:TiposFigura/@TipoFigura",
            new Dictionary<string, object?> { ["tiposPresentes"] = tiposPresentes });
    }
}
