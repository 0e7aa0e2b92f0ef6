using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-119: El atributo <c>NumeroExportadorConfiable</c> solo aplica si el receptor
/// es residente en la Unión Europea (país del receptor pertenece a la UE).
///
/// Referencia: regla 119 del dump SAT — ir_CFDI40_definiciongenerica.txt, línea 262.
/// </summary>
[ReglaSat("CFDI40-CCE-119")]
public sealed class ReglaExportadorConfiableUE : IReglaSat
{
    public string Codigo => "CFDI40-CCE-119";
    public string Descripcion => "NumeroExportadorConfiable solo aplica con receptor residente en la Unión Europea.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>Países miembros de la Unión Europea (ISO 3166-1 alpha-3).</summary>
    private static readonly HashSet<string> PaisesUE = new(StringComparer.OrdinalIgnoreCase)
    {
        "DEU", "FRA", "ESP", "ITA", "NLD", "BEL", "LUX", "PRT", "IRL", "DNK",
        "GRC", "AUT", "FIN", "SWE", "POL", "CZE", "HUN", "ROU", "BGR", "HRV",
        "SVK", "SVN", "EST", "LVA", "LTU", "CYP", "MLT"
    };

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        // The rule only restricts the attribute when it is present; a blank value always passes
        // regardless of the receptor.
        if (string.IsNullOrWhiteSpace(cce.NumeroExportadorConfiable))
            return ResultadoRegla.Ok(Codigo);

        // The receptor domicilio may be absent; the null-conditional turns that into a null
        // country, which then fails below.
        var paisReceptor = cce.Receptor.Domicilio?.Pais;

        // Null or blank country fails, as does any country outside PaisesUE. In datos, a missing
        // country is reported as an empty string.
        if (!string.IsNullOrWhiteSpace(paisReceptor) && PaisesUE.Contains(paisReceptor))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"NumeroExportadorConfiable solo aplica con receptor en la Unión Europea; el país del receptor es '{paisReceptor}'.",
            datos: new Dictionary<string, object?>
            {
                ["numeroExportadorConfiable"] = cce.NumeroExportadorConfiable,
                ["paisReceptor"] = paisReceptor ?? string.Empty
            });
    }
}
