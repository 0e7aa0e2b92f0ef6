/*
 * Fails a credit note whose FormaPago is exactly 99, using an ordinal comparison. Any other value
 * passes here, including null or empty; ReglaTipoDeComprobanteEFormaPagoCatalogo rejects those.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// TipoDeComprobante=E prohíbe FormaPago=99 (Por definir) — Apéndice 5.
/// </summary>
public sealed class ReglaTipoDeComprobanteEFormaPagoNo99 : IReglaSat
{
    public string Codigo => "CFDI40-D-FOR-001";
    public string Descripcion => "TipoDeComprobante=E prohíbe FormaPago=99 (Apéndice 5).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;
        // Only an exact match counts, so " 99" with a leading space is not caught by this rule.
        if (string.Equals(nc.FormaPago, "99", StringComparison.Ordinal))
        {
            // The message suggests a replacement key, and the data echoes the rejected value.
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: "Nota de Crédito (E) no admite FormaPago=99. " +
                         "Usar la forma efectiva del reembolso o '15' Condonación si no fue pagada.",
                datos: new Dictionary<string, object?>
                {
                    ["formaPago"] = nc.FormaPago
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
