/*
 * Checks the optional municipality in the CCE issuer's address against an injected municipality
 * catalog, scoped to the state in that address. A blank municipality passes without any catalog
 * lookup.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-127: Si el Municipio del emisor del CCE tiene valor, debe existir en
/// c_Municipio dentro de su Estado.
///
/// Referencia: regla 127 del dump SAT.
/// </summary>
[ReglaSat("CFDI40-CCE-127")]
public sealed class ReglaEmisorMunicipio : IReglaSat
{
    private readonly ICatalogoMunicipio _catMunicipio;

    public ReglaEmisorMunicipio(ICatalogoMunicipio catMunicipio)
    {
        // A null catalog fails at construction rather than on the first validation.
        ArgumentNullException.ThrowIfNull(catMunicipio);
        _catMunicipio = catMunicipio;
    }

    public string Codigo => "CFDI40-CCE-127";
    public string Descripcion => "Si el emisor declara Municipio, debe existir en c_Municipio dentro de su Estado.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        var municipio = cce.Emisor.Domicilio.Municipio;
        // A null, empty or whitespace municipality counts as absent, so the rule passes.
        if (string.IsNullOrWhiteSpace(municipio))
            return ResultadoRegla.Ok(Codigo);

        // The state is passed exactly as declared. Whether it exists is checked separately by
        // ReglaEmisorEstadoMex, so here the result rests on ExisteEnEstado alone.
        var estado = cce.Emisor.Domicilio.Estado;
        if (_catMunicipio.ExisteEnEstado(estado, municipio))
            return ResultadoRegla.Ok(Codigo);

        // datos carries both the municipality and the state, because the failure concerns the pair
        // rather than either value alone.
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"El Municipio '{municipio}' del emisor no existe en c_Municipio dentro del Estado '{estado}'.",
            datos: new Dictionary<string, object?> { ["municipio"] = municipio, ["estado"] = estado });
    }
}
