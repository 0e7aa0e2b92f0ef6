/*
 * Checks that the state in the CCE issuer's address is a known c_Estado entry whose country is
 * MEX, using an injected state catalog. AplicaA gates the rule, and Validar returns a single Ok or
 * Falla result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-126: El estado del domicilio del emisor del CCE debe existir en c_Estado y
/// su país ser MEX (México).
///
/// Referencia: regla 126 del dump SAT.
/// </summary>
[ReglaSat("CFDI40-CCE-126")]
public sealed class ReglaEmisorEstadoMex : IReglaSat
{
    private readonly ICatalogoEstado _catEstado;

    public ReglaEmisorEstadoMex(ICatalogoEstado catEstado)
    {
        // A null catalog is rejected here, at construction, so Validar can call it without
        // checking.
        ArgumentNullException.ThrowIfNull(catEstado);
        _catEstado = catEstado;
    }

    public string Codigo => "CFDI40-CCE-126";
    public string Descripcion => "El Estado del emisor debe existir en c_Estado y pertenecer a México.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        var estado = cce.Emisor.Domicilio.Estado;
        // The && short-circuits, so Pais is only asked about states that Existe accepts. An
        // unknown state and a state of another country both end in the same failure below, which
        // carries only the state in datos.
        if (_catEstado.Existe(estado) && _catEstado.Pais(estado) == "MEX")
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"El Estado '{estado}' del emisor no existe en c_Estado o no pertenece a México.",
            datos: new Dictionary<string, object?> { ["estado"] = estado });
    }
}
