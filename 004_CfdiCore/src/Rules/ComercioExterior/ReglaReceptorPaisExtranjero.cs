/*
 * Fails only when the CCE receptor declares a NumRegIdTrib and its domicilio's País is exactly
 * "MEX". A blank identifier skips the check.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE134: si el receptor declara NumRegIdTrib, su domicilio debe ser extranjero (País ≠ "MEX").
/// Codigo: CFDI40-CCE-134.
/// </summary>
public sealed class ReglaReceptorPaisExtranjero : IReglaSat
{
    public string Codigo => "CFDI40-CCE-134";

    public string Descripcion => "Si el receptor declara NumRegIdTrib, su domicilio debe ser extranjero (País ≠ MEX).";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        if (string.IsNullOrWhiteSpace(cce.Receptor.NumRegIdTrib)) return ResultadoRegla.Ok(Codigo);

        // A missing domicilio yields a null País, which is not "MEX", so the rule passes.
        var pais = cce.Receptor.Domicilio?.Pais;
        // Any other value passes, including null or lowercase "mex"; this rule does not look the
        // code up in a catalog.
        if (pais == "MEX")
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                "El receptor declara NumRegIdTrib pero su domicilio tiene País 'MEX'; debe ser extranjero.",
                datos: new Dictionary<string, object?> { ["pais"] = pais });
        return ResultadoRegla.Ok(Codigo);
    }
}
