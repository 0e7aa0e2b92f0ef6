/*
 * Accepts a credit note with related CFDIs only when its TipoRelacion is one of a fixed set of
 * keys held in a static ordinal set. Notes without related CFDIs are excluded by AplicaA and left
 * to the rule that requires them.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// Cuando TipoDeComprobante=E, TipoRelacion solo admite 01 (Nota de crédito), 03 (Devolución),
/// 04 (Sustitución) o 07 (CFDI por aplicación de anticipo). Cualquier otra clave es error.
/// </summary>
public sealed class ReglaCfdiRelacionadosTipoRelacionEnNC : IReglaSat
{
    /// <summary>
    /// The comparer is ordinal, so keys must match exactly, and "1" or " 01" are rejected.
    /// </summary>
    private static readonly HashSet<string> ClavesValidasNC = new(StringComparer.Ordinal)
    {
        "01", "03", "04", "07"
    };

    public string Codigo => "CFDI40-D-REL-002";
    public string Descripcion => "TipoRelacion en NC debe ser 01, 03, 04 o 07.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal) &&
           (ctx.Documento.CfdiRelacionados?.Count ?? 0) > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;
        // A null TipoRelacion becomes an empty string, which is never in the set, so it fails and
        // the message shows ''.
        var clave = nc.TipoRelacion ?? string.Empty;

        if (!ClavesValidasNC.Contains(clave))
        {
            // The failure data carries a copied array of the allowed keys alongside the rejected
            // one.
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: $"TipoRelacion '{clave}' no aplica a Nota de Crédito. " +
                         $"Solo se permiten {string.Join(", ", ClavesValidasNC)} en NC.",
                datos: new Dictionary<string, object?>
                {
                    ["tipoRelacion"]   = clave,
                    ["clavesValidas"]  = ClavesValidasNC.ToArray()
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
