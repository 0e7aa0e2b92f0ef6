using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// Determina si las reglas de Comercio Exterior aplican al comprobante: debe ser
/// una factura que declare el complemento <c>ComercioExterior</c>.
/// </summary>
internal static class AplicaCce
{
    /// <summary>
    /// Only Ingreso vouchers that carry the complement qualify, and a null Factura is treated as
    /// not applicable.
    /// </summary>
    public static bool Tiene(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura?.ComercioExterior is not null;
}
