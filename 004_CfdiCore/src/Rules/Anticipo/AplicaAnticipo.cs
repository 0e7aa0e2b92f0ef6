using Cfdi.Core.Abstractions;

namespace Cfdi.Core.Rules.Anticipo;

/// <summary>
/// Helper interno: predicado compartido por las reglas CFDI40-F-ANT-* que aplican a la operación
/// "recepción de anticipo" (Apéndice 6, Método B – SAT Anexo 20).
/// <para>
/// Se considera que una factura es de tipo Anticipo cuando
/// <c>FacturaDto.EsAnticipo == true</c>; no se aplica a comprobantes de otra clase ni a facturas
/// comunes (donde la bandera es <c>false</c> o ausente).
/// </para>
/// </summary>
internal static class AplicaAnticipo
{
    /// <summary>
    /// Indica si <paramref name="ctx"/> corresponde a una factura marcada como Anticipo para
    /// efectos del Método B. Devuelve <c>false</c> sistemáticamente para Pagos, Traslados, Notas
    /// de Crédito, etc. y para facturas que no marcan <c>EsAnticipo</c> explícitamente.
    /// </summary>
    public static bool Es(ContextoCfdi ctx) => ctx.Factura?.EsAnticipo == true;
}
