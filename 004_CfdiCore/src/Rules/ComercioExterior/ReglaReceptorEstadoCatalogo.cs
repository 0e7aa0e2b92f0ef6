using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE139: el Estado del receptor. Si el Estado está catalogado en c_Estado, su País debe
/// coincidir con el declarado. Si la clave no existe, la regla se omite (passthrough de texto libre).
/// Codigo: CFDI40-CCE-139.
/// </summary>
public sealed class ReglaReceptorEstadoCatalogo : IReglaSat
{
    private readonly ICatalogoEstado _catEstado;

    public ReglaReceptorEstadoCatalogo(ICatalogoEstado catEstado)
    {
        ArgumentNullException.ThrowIfNull(catEstado);
        _catEstado = catEstado;
    }

    public string Codigo => "CFDI40-CCE-139";

    public string Descripcion => "Un Estado del receptor catalogado debe pertenecer al País declarado; un Estado no catalogado se admite como texto libre.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dom = ctx.Factura.ComercioExterior.Receptor.Domicilio;
        // A missing domicilio or a blank Estado passes.
        if (dom is null || string.IsNullOrWhiteSpace(dom.Estado)) return ResultadoRegla.Ok(Codigo);

        // An Estado outside the catalog is accepted as free text, so only catalogued keys are tied
        // to a País.
        if (!_catEstado.Existe(dom.Estado))
            return ResultadoRegla.Ok(Codigo); // texto libre → se omite

        var pais = _catEstado.Pais(dom.Estado);
        // The comparison is exact and ordinal; a catalogued Estado with a País that differs in
        // case or has a null domicilio País fails.
        if (pais != dom.Pais)
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"El Estado '{dom.Estado}' del receptor está catalogado para el País '{pais}', pero el domicilio declara País '{dom.Pais}'.",
                datos: new Dictionary<string, object?> { ["estado"] = dom.Estado, ["pais"] = dom.Pais });
        return ResultadoRegla.Ok(Codigo);
    }
}
