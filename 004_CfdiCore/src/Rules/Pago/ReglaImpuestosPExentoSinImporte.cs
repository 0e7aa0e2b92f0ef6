/*
 * Declares rule CFDI40-P-IMP-010 as a Fatal Pago rule; the Validar of the same partial class does
 * the checking.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-IMP-010: Si TrasladosP.TipoFactor = Exento no debe traer TasaOCuota ni ImporteP.
/// </summary>
public sealed partial class ReglaImpuestosPExentoSinImporte : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-010";
    public string Descripcion => "TrasladoP con TipoFactor=Exento no debe tener TasaOCuota ni ImporteP.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule applies only when some payment has a non-empty TrasladosP with an ordinal "Exento"
    /// factor, so "exento" in other casing never triggers it.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.ImpuestosP?.TrasladosP is { Count: > 0 } &&
                                p.ImpuestosP.TrasladosP.Any(t =>
                                    string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal)));
}
