/*
 * Checks each concept's ClaveProdServ in order. The key must be non-blank and exactly eight
 * digits, and when the catalog reports EsCompleto it must also be found by Existe.
 * ObtenerConceptos picks the concept list by document type for both AplicaA and Validar, so
 * Validar assumes AplicaA found a non-empty list. Validation stops at the first failing concept.
 * The message gives that concept's one-based number, and the details give its zero-based index.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CPS-001: La clave de producto/servicio (ClaveProdServ) de cada concepto debe
/// ser 8 dígitos numéricos y, si el catálogo SAT está completo, debe existir en él.
/// </summary>
/// <remarks>
/// Si el catálogo no está completo, la regla sigue validando el formato de 8 dígitos
/// pero omite la consulta al catálogo.
/// </remarks>
public sealed class ReglaConceptoClaveProdServ : IReglaSat
{
    /// <summary>
    /// Anchored at both ends, so "1234567" and "123456789" both fail. Because no ECMAScript option
    /// is set, \d also matches non-ASCII Unicode decimal digits.
    /// </summary>
    private static readonly Regex Formato = new(@"^\d{8}$", RegexOptions.Compiled);
    private readonly ICatalogoProductoServicio _catalogo;

    public ReglaConceptoClaveProdServ(ICatalogoProductoServicio catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-COM-CPS-001";
    public string Descripcion => "ClaveProdServ del concepto debe ser 8 dígitos numéricos y, si el catálogo SAT está completo, debe existir en él.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx);
        return conceptos is not null && conceptos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var conceptos = ObtenerConceptos(ctx)!;

        for (var i = 0; i < conceptos.Count; i++)
        {
            var clave = conceptos[i].ClaveProdServ;

            // The blank check comes first so that a null key never reaches Regex.IsMatch, which
            // throws on null input.
            if (string.IsNullOrWhiteSpace(clave))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Concepto #{i + 1} tiene ClaveProdServ vacía.",
                    "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ClaveProdServ",
                    new Dictionary<string, object> { ["indice"] = i });
            }

            if (!Formato.IsMatch(clave))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Concepto #{i + 1}: ClaveProdServ '{clave}' no cumple formato 8 dígitos.",
                    "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ClaveProdServ",
                    new Dictionary<string, object> { ["indice"] = i, ["clave"] = clave });
            }

            // With an incomplete catalog the lookup is skipped entirely, so any well-formed
            // eight-digit key passes. EsCompleto is read again for each concept.
            if (_catalogo.EsCompleto && !_catalogo.Existe(clave))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Concepto #{i + 1}: ClaveProdServ '{clave}' no existe en c_ClaveProdServ del SAT.",
                    "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ClaveProdServ",
                    new Dictionary<string, object> { ["indice"] = i, ["clave"] = clave });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// Pago and any other type return null, so the rule does not apply to them; a present document
    /// whose Conceptos is null has the same effect.
    /// </summary>
    private static IReadOnlyList<ConceptoDto>? ObtenerConceptos(ContextoCfdi ctx) =>
        ctx.Tipo switch
        {
            TipoComprobante.Factura => ctx.Factura?.Conceptos,
            TipoComprobante.Traslado => ctx.Traslado?.Conceptos,
            TipoComprobante.Documento => ctx.Documento?.Conceptos,
            _ => null,
        };
}
