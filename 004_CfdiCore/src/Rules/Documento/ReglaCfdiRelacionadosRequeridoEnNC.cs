/*
 * Rejects a credit note (E) that has neither related CFDIs nor FormaPago 23; either one alone is
 * enough to pass. The other relation rules in this folder activate only when CfdiRelacionados is
 * non-empty, so this rule covers the empty case.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// Cuando TipoDeComprobante=E, CfdiRelacionados es OBLIGATORIO salvo que la NC sea de
/// Novación (FormaPago=23).
/// </summary>
public sealed class ReglaCfdiRelacionadosRequeridoEnNC : IReglaSat
{
    public string Codigo => "CFDI40-D-REL-001";
    public string Descripcion => "NC debe declarar CfdiRelacionados, salvo Novación (FormaPago=23).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;

        var esNovacion = string.Equals(nc.FormaPago, "23", StringComparison.Ordinal);
        // A null list counts as zero, so null and empty are treated alike.
        var tieneRelacionados = (nc.CfdiRelacionados?.Count ?? 0) > 0;

        // Example: FormaPago 23 with zero related CFDIs passes, while FormaPago 01 with zero
        // related CFDIs falls through to the failure with a count of 0.
        if (esNovacion || tieneRelacionados)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: "Nota de Crédito sin CfdiRelacionados y sin FormaPago=23 (Novación). " +
                     "Apéndice 5 obliga vincular el UUID de la factura origen.",
            datos: new Dictionary<string, object?>
            {
                ["formaPago"] = nc.FormaPago,
                ["cfdiRelacionadosCount"] = nc.CfdiRelacionados?.Count ?? 0
            });
    }
}
