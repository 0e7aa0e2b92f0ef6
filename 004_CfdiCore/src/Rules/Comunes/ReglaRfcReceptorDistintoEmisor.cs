using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-RFC-003</c>: el <c>Receptor@Rfc</c> no puede ser igual al
/// <c>Emisor@Rfc</c>.
/// </summary>
/// <remarks>
/// Es la única regla "cruzada" del batch estructural: depende de
/// <see cref="ReglaRfcEmisor"/>/<see cref="ReglaRfcReceptor"/> porque las dos primero
/// validan que cada RFC sea estructuralmente válido — comparar dos RFCs malformados
/// daría resultados engañosos. El orden de los códigos refleja este orden
/// (<c>-001</c> emisor, <c>-002</c> receptor, <c>-003</c> comparación).
/// </remarks>
public sealed class ReglaRfcReceptorDistintoEmisor : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-RFC-003";

    /// <inheritdoc />
    public string Descripcion => "El RFC del receptor debe ser distinto del RFC del emisor.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    public bool AplicaA(ContextoCfdi ctx) => ExtraerRfcs(ctx) is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving access works only for Factura, Documento or Pago with a parsed model.
        // ExtraerRfcs returns null for any other tipo, which AplicaA leaves out.
        var (emisor, receptor) = ExtraerRfcs(ctx)!.Value;

        // Ordinal, case-sensitive comparison: two RFCs that differ only in case pass as distinct.
        if (!string.Equals(emisor, receptor, StringComparison.Ordinal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"El RFC del receptor ('{receptor}') es idéntico al RFC del emisor — debe ser distinto.",
            xpath: null,
            datos: new Dictionary<string, object>
            {
                ["rfcEmisor"] = emisor,
                ["rfcReceptor"] = receptor,
            });
    }

    /// <summary>
    /// Traslado has no branch here, so it falls into the default branch and gets null.
    /// </summary>
    private static (string Emisor, string Receptor)? ExtraerRfcs(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura is not null
            ? (ctx.Factura.Emisor.Rfc, ctx.Factura.Receptor.Rfc) : null,
        TipoComprobante.Documento => ctx.Documento is not null
            ? (ctx.Documento.Emisor.Rfc, ctx.Documento.Receptor.Rfc) : null,
        TipoComprobante.Pago      => ctx.Pago is not null
            ? (ctx.Pago.Emisor.Rfc, ctx.Pago.Receptor.Rfc) : null,
        _ => null,
    };
}
