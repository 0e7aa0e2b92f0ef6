using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CU-001: La clave de unidad (ClaveUnidad) de cada concepto debe cumplir formato
/// 1-3 caracteres alfanuméricos en MAYÚSCULAS (A-Z + 0-9 sin espacios) y, si el catálogo SAT
/// está completo, debe existir en él.
/// </summary>
/// <remarks>
/// El formato del XSD es <c>xs:string pattern="[^\s]{1,3}"</c> — es decir, 1-3 chars NO-WHITESPACE.
/// El validador endurece a <c>^[A-Z0-9]{1,3}$</c>: rechaza minúsculas, espacios y longitudes
/// fuera del rango (ejemplos válidos: Kilogramo=KGM, Pieza=H87, Servicio=E48).
///
/// Si el catálogo no está completo, la regla sigue validando el formato pero omite la
/// consulta al catálogo.
/// </remarks>
public sealed class ReglaConceptoClaveUnidad : IReglaSat
{
    /// <summary>
    /// Uppercase A-Z and 0-9 only, one to three characters. "KGM" and "H87" match; "kgm", "KG M"
    /// and "ABCD" do not.
    /// </summary>
    private static readonly Regex Formato = new(@"^[A-Z0-9]{1,3}$", RegexOptions.Compiled);
    private readonly ICatalogoUnidad _catalogo;

    public ReglaConceptoClaveUnidad(ICatalogoUnidad catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-COM-CU-001";
    public string Descripcion => "ClaveUnidad del concepto debe ser 1-3 caracteres alfanuméricos en mayúsculas y, si el catálogo SAT está completo, debe existir en él.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only when there is at least one concept. Pago and any other type yield null and are
    /// skipped.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx);
        return conceptos is not null && conceptos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx)!;

        // Returns on the first offending concept, so later concepts are not examined once one
        // fails.
        for (var i = 0; i < conceptos.Count; i++)
        {
            var clave = conceptos[i].ClaveUnidad;

            // Null, empty and whitespace keys are caught here, because Regex.IsMatch would throw
            // on null.
            if (string.IsNullOrWhiteSpace(clave))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Concepto #{i + 1} tiene ClaveUnidad vacía.",
                    "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ClaveUnidad",
                    new Dictionary<string, object> { ["indice"] = i });
            }

            // Format is checked before the catalog, so malformed keys never reach Existe.
            if (!Formato.IsMatch(clave))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Concepto #{i + 1}: ClaveUnidad '{clave}' no cumple formato 1-3 caracteres alfanuméricos en mayúsculas.",
                    "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ClaveUnidad",
                    new Dictionary<string, object> { ["indice"] = i, ["clave"] = clave });
            }

            // An incomplete catalog skips the existence check entirely, and any well-formed key is
            // accepted.
            if (_catalogo.EsCompleto && !_catalogo.Existe(clave))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Concepto #{i + 1}: ClaveUnidad '{clave}' no existe en c_ClaveUnidad del SAT.",
                    "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ClaveUnidad",
                    new Dictionary<string, object> { ["indice"] = i, ["clave"] = clave });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }

    private static IReadOnlyList<ConceptoDto>? ObtenerConceptos(ContextoCfdi ctx) =>
        ctx.Tipo switch
        {
            TipoComprobante.Factura => ctx.Factura?.Conceptos,
            TipoComprobante.Traslado => ctx.Traslado?.Conceptos,
            TipoComprobante.Documento => ctx.Documento?.Conceptos,
            _ => null,
        };
}
