using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Si <c>CfdiRelacionados</c> tiene uno o más UUIDs, el comprobante debe
/// traer un <c>TipoRelacion</c> válido del catálogo <c>c_TipoRelacion</c>.
/// Claves oficiales: 01 Nota de crédito de los documentos relacionados,
/// 02 Nota de débito, 03 Devolución de mercancía, 04 Sustitución de los CFDI,
/// 05 Traslados de mercancías facturados previamente, 06 Factura generada por
/// los traslados previos, 07 CFDI por aplicación de anticipo.
/// SAT CFDI 4.0 y CFDI 3.3, Comprobante.
/// </summary>
public sealed class ReglaCfdiRelacionadosTipoRelacion : IReglaSat
{
    /// <summary>
    /// Ordinal comparison: " 01", "1" or "001" are rejected, and there is no trimming before
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> ClavesValidas = new(StringComparer.Ordinal)
    {
        "01", "02", "03", "04", "05", "06", "07",
    };

    public string Codigo => "CFDI40-F-CRE-001";
    public string Descripcion => "TipoRelacion es obligatorio cuando hay CfdiRelacionados y debe estar en c_TipoRelacion (01..07).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// With no related UUIDs this rule does not apply, so a TipoRelacion without relations is left
    /// to the coherence rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
            && ctx.Factura is not null
            && ctx.Factura.CfdiRelacionados is { Count: > 0 };

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // Null is mapped to empty so one whitespace check covers both cases.
        var tipoRelacion = factura.TipoRelacion ?? string.Empty;

        // The emptiness check comes first so a missing value gets its own message, not the catalog
        // error.
        if (string.IsNullOrWhiteSpace(tipoRelacion))
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "La factura declara CfdiRelacionados pero no trae TipoRelacion. Es obligatorio cuando hay UUIDs relacionados.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["cantidadRelacionados"] = factura.CfdiRelacionados.Count,
                });
        }

        // Surrounding whitespace is not trimmed, so "01 " fails here even though it was not blank.
        if (!ClavesValidas.Contains(tipoRelacion))
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"TipoRelacion '{tipoRelacion}' no es válida. El catálogo c_TipoRelacion solo acepta: {string.Join(", ", ClavesValidas)}",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["tipoRelacion"] = tipoRelacion,
                    ["clavesValidas"] = ClavesValidas.ToArray(),
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
