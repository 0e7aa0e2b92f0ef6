using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Rules.AplicacionAnticipo;

/// <summary>
/// Helper interno: identifica las facturas que aplican un anticipo (3055 / Método B · Apéndice 6).
/// <para>
/// La factura de un proyecto recibe los anticipos previos y los abate contra el monto
/// devengado. Cada anticipo aplicado se materializa como un concepto adicional con Descripción
/// "CFDI por remanente de un anticipo.", <c>ObjetoImp="01"</c>,
/// <c>Descuento</c> igual al <c>Importe</c>, sin traslados, y la relación <c>TipoRelacion="07"</c> a
/// cada anticipo aplicable.
/// </para>
/// </summary>
internal static class AplicacionAnticipo
{
    /// <summary>
    /// Indica si el <paramref name="concepto"/> es un concepto que aplica un anticipo: la
    /// descripción contiene la leyenda de remanente.
    /// </summary>
    public static bool ConceptoAplica(ConceptoDto concepto) =>
        !string.IsNullOrEmpty(concepto.Descripcion) &&
        concepto.Descripcion.Contains("CFDI por remanente de un anticipo", StringComparison.Ordinal);

    /// <summary>
    /// Indica si el contexto corresponde a una factura que aplica anticipo(s).
    /// </summary>
    public static bool Es(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        ctx.Factura.Conceptos.Any(ConceptoAplica);

    /// <summary>
    /// Resuelve el TipoRelacion efectivo de una <c>UuidRelacionadoDto</c>: si la entidad
    /// trae el valor local se respeta; si no, se usa el escalar de la <c>FacturaDto</c>.
    /// </summary>
    public static string? TipoRelacionEfectivo(UuidRelacionadoDto relacionado, string? tipoRelacionEscalar) =>
        !string.IsNullOrEmpty(relacionado.TipoRelacion) ? relacionado.TipoRelacion! : tipoRelacionEscalar;
}
