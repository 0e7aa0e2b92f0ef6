/*
 * Checks the voucher-level anticipo rules only when AplicaAnticipo.Es accepts the context. The
 * checks run in a fixed order (type, then payment method, then related CFDIs) and return at the
 * first failure, so one result reports at most one problem even if several exist.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Anticipo;

/// <summary>
/// An anticipo CFDI is an income voucher ("I") paid in a single exhibition ("PUE")
/// and carries no related CFDIs (SAT Apendice 6).
/// </summary>
public sealed class ReglaAnticipoComprobante : IReglaSat
{
    public string Codigo => "CFDI40-ANT-004";
    public string Descripcion => "CFDI de anticipo: TipoDeComprobante I, MetodoPago PUE, sin CfdiRelacionados.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaAnticipo.Es(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura;

        // Ordinal comparison, so a lowercase "i" or a padded " I" fails.
        if (!string.Equals(factura.TipoDeComprobante, "I", StringComparison.Ordinal))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"El anticipo debe ser TipoDeComprobante \"I\"; es \"{factura.TipoDeComprobante}\".");

        if (!string.Equals(factura.MetodoPago, "PUE", StringComparison.Ordinal))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"El anticipo debe ser MetodoPago \"PUE\"; es \"{factura.MetodoPago}\".");

        var relacionados = factura.CfdiRelacionados;
        // A null collection and an empty one both pass; only a non-empty list fails.
        if (relacionados != null && relacionados.Count > 0)
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                "El CFDI de anticipo no debe llevar CfdiRelacionados (SAT Apendice 6).");

        return ResultadoRegla.Ok(Codigo);
    }
}
