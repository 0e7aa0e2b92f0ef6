/*
 * Declares the rule for exempt transfers on related documents and decides when it runs.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed partial class ReglaTrasladoDrExentoSinImporte : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-018";
    public string Descripcion => "TrasladoDR con TipoFactor=Exento no debe tener TasaOCuotaDR ni ImporteDR.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only if some related-document transfer has the exact, case-sensitive factor
    /// "Exento"; withholdings are not inspected.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr => dr.TrasladosDR.Any(t => string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal))));
}
