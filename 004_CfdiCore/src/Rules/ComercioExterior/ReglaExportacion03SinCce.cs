/*
 * Forbids the ComercioExterior complement when a Factura declares Exportacion "03", the opposite
 * of CCE-104. AplicaA picks the invoices, and Validar only checks that the node is absent.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-105: Si <c>Exportacion == "03"</c>, el complemento ComercioExterior NO debe estar presente.
/// </summary>
[ReglaSat("CFDI40-CCE-105")]
public sealed class ReglaExportacion03SinCce : IReglaSat
{
    public string Codigo => "CFDI40-CCE-105";
    public string Descripcion => "Exportacion '03' (temporal) no lleva complemento ComercioExterior.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The null-conditional makes AplicaA false for a null Factura, so Validar can dereference
    /// ctx.Factura once this returned true.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ctx.Tipo == TipoComprobante.Factura && ctx.Factura?.Exportacion == "03";

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The failure needs no datos, because the node's presence is the whole finding.
        if (ctx.Factura.ComercioExterior is null) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            "Exportacion '03' (temporal) no admite el complemento ComercioExterior.");
    }
}
