/*
 * For a Traslado whose receptor RFC is one of the two generic values, requires the receptor's
 * DomicilioFiscalReceptor to equal LugarExpedicion after both are trimmed. AplicaA does the RFC
 * filter, so other receptors are never checked here. Validar returns Ok on a non-empty exact
 * match. Otherwise it returns a fatal failure pointing at the receptor attribute's XPath and
 * recording the RFC, the domicile and the place.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-DOM-001: cuando el RFC del Receptor es genérico (XAXX010101000
/// o XEXX010101000), el DomicilioFiscalReceptor del XML debe coincidir
/// exactamente con el LugarExpedicion y no puede venir vacío.
/// </summary>
public sealed class ReglaTrasladoDomicilioReceptorGenerico : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-DOM-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado: DomicilioFiscalReceptor debe coincidir con LugarExpedicion cuando el RFC Receptor es genérico (XAXX/XEXX).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Traslado;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Traslado || ctx.Traslado is null)
        {
            return false;
        }

        var rfc = ctx.Traslado.Receptor.Rfc;
        // The RFC match is exact and case-sensitive with no trimming, so a lowercase or padded
        // generic RFC leaves the rule inactive.
        return rfc == "XAXX010101000" || rfc == "XEXX010101000";
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dto = ctx.Traslado!;
        // Null becomes empty so neither the comparison nor the message sees null. Trimming lets
        // "06000 " match "06000".
        var domicilio = dto.Receptor.DomicilioFiscalReceptor?.Trim() ?? string.Empty;
        var lugarExpedicion = dto.LugarExpedicion?.Trim() ?? string.Empty;

        // The length check rejects the case where both values are empty or whitespace, which would
        // otherwise compare as equal.
        if (string.Equals(domicilio, lugarExpedicion, StringComparison.Ordinal) && domicilio.Length > 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"DomicilioFiscalReceptor='{domicilio}' debe coincidir con LugarExpedicion='{lugarExpedicion}' " +
            $"cuando el RFC Receptor es genérico ({dto.Receptor.Rfc}).",
            "/cfdi:Comprobante/cfdi:Receptor/@DomicilioFiscalReceptor",
            new Dictionary<string, object?>
            {
                ["rfcReceptor"] = dto.Receptor.Rfc,
                ["domicilioFiscalReceptor"] = domicilio,
                ["lugarExpedicion"] = lugarExpedicion
            });
    }
}
