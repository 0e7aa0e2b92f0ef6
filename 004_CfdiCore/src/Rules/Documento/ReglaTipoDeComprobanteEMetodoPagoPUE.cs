/*
 * Fails any credit note whose MetodoPago is not exactly PUE, so PPD and every other value are
 * rejected alike.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// TipoDeComprobante=E exige MetodoPago=PUE. Una NC no puede ser PPD.
/// Apéndice 5 Anexo 20.
/// </summary>
public sealed class ReglaTipoDeComprobanteEMetodoPagoPUE : IReglaSat
{
    public string Codigo => "CFDI40-D-MET-001";
    public string Descripcion => "TipoDeComprobante=E exige MetodoPago=PUE (Apéndice 5).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;
        // The comparison is ordinal, so a lowercase "pue", an empty string and null all fail, and
        // a null shows up empty in the message.
        if (!string.Equals(nc.MetodoPago, "PUE", StringComparison.Ordinal))
        {
            // Both the MetodoPago found and the TipoDeComprobante go into the data for reporting.
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: $"Nota de Crédito (E) exige MetodoPago=PUE; se encontró '{nc.MetodoPago}'. " +
                         "Apéndice 5 Anexo 20 prohíbe PPD en NCs.",
                datos: new Dictionary<string, object?>
                {
                    ["metodoPago"]         = nc.MetodoPago,
                    ["tipoDeComprobante"]  = nc.TipoDeComprobante
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
