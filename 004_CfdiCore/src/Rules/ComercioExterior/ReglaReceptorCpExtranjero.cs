/*
 * Requires a postal code on the CCE receptor's domicilio whenever its País is not exactly "MEX"; a
 * missing domicilio passes.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE140: si el domicilio del receptor es extranjero (País ≠ "MEX"), el CP es
/// obligatorio. Codigo: CFDI40-CCE-140.
/// </summary>
public sealed class ReglaReceptorCpExtranjero : IReglaSat
{
    public string Codigo => "CFDI40-CCE-140";

    public string Descripcion => "Si el domicilio del receptor es extranjero (País ≠ MEX), el código postal es obligatorio.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dom = ctx.Factura.ComercioExterior.Receptor.Domicilio;
        // Without a domicilio there is no country to judge, so the rule passes.
        if (dom is null) return ResultadoRegla.Ok(Codigo);
        // Only the exact text "MEX" counts as domestic. A null or differently cased País is
        // treated as foreign and needs a postal code.
        if (dom.Pais == "MEX") return ResultadoRegla.Ok(Codigo);

        // Whitespace-only codes count as missing.
        if (string.IsNullOrWhiteSpace(dom.CodigoPostal))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"El domicilio del receptor es extranjero (País '{dom.Pais}') y debe declarar código postal.",
                datos: new Dictionary<string, object?> { ["pais"] = dom.Pais });
        return ResultadoRegla.Ok(Codigo);
    }
}
