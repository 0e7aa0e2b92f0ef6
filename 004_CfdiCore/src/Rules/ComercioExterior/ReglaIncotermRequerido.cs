/*
 * Requires the CCE Incoterm to be present and listed in an injected c_INCOTERM catalog. Both
 * conditions are folded into one pass/fail result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-120: El campo <c>Incoterm</c> es obligatorio con complemento ComercioExterior y
/// debe existir en el catálogo c_INCOTERM.
/// </summary>
[ReglaSat("CFDI40-CCE-120")]
public sealed class ReglaIncotermRequerido : IReglaSat
{
    private readonly ICatalogoIncoterm _catIncoterm;

    public ReglaIncotermRequerido(ICatalogoIncoterm catIncoterm)
    {
        // A null catalog is rejected at construction, so Validar never checks it.
        ArgumentNullException.ThrowIfNull(catIncoterm);
        _catIncoterm = catIncoterm;
    }

    public string Codigo => "CFDI40-CCE-120";
    public string Descripcion => "Con complemento CCE, el Incoterm es obligatorio y debe existir en c_INCOTERM.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var incoterm = ctx.Factura.ComercioExterior.Incoterm;
        // A null, empty or whitespace value fails without calling Existe, because && stops at the
        // first false. A non-blank value then passes or fails on the catalog alone.
        if (!string.IsNullOrWhiteSpace(incoterm) && _catIncoterm.Existe(incoterm))
            return ResultadoRegla.Ok(Codigo);

        // Missing and unknown values share this one failure. A null Incoterm is stored as an empty
        // string, so the datos entry always holds a string.
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"El Incoterm '{incoterm}' es obligatorio y debe existir en el catálogo c_INCOTERM.",
            datos: new Dictionary<string, object?> { ["incoterm"] = incoterm ?? string.Empty });
    }
}
