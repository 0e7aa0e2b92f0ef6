/*
 * For a Traslado whose receptor RFC is one of the two generic values, requires
 * RegimenFiscalReceptor to be exactly "616" after trimming. AplicaA applies the RFC filter.
 * Validar returns Ok on a match, and otherwise a fatal failure at the receptor regime XPath with
 * the RFC, the value found and the expected value.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-REG-001: cuando el RFC del Receptor es genérico (XAXX010101000 o
/// XEXX010101000) el RegimenFiscalReceptor debe ser exactamente '616'
/// (Sin obligaciones fiscales).
/// </summary>
public sealed class ReglaTrasladoRegimenReceptorGenerico : IReglaSat
{
    /// <summary>
    /// The single accepted value, used in the comparison and also in the message and data.
    /// </summary>
    private const string RegimenEsperado = "616";

    /// <inheritdoc />
    public string Codigo => "CFDI40-T-REG-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado: RegimenFiscalReceptor debe ser '616' cuando el RFC Receptor es genérico (XAXX/XEXX).";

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
        // The RFC match is exact and case-sensitive, so any other RFC, including null, leaves the
        // rule inactive.
        return rfc == "XAXX010101000" || rfc == "XEXX010101000";
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dto = ctx.Traslado!;
        // Null becomes empty and surrounding spaces are dropped, so " 616 " passes and a missing
        // value fails with '' in the message.
        var regimen = dto.Receptor.RegimenFiscalReceptor?.Trim() ?? string.Empty;

        if (string.Equals(regimen, RegimenEsperado, StringComparison.Ordinal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"RegimenFiscalReceptor='{regimen}' debe ser '{RegimenEsperado}' cuando el RFC " +
            $"Receptor es genérico ({dto.Receptor.Rfc}).",
            "/cfdi:Comprobante/cfdi:Receptor/@RegimenFiscalReceptor",
            new Dictionary<string, object?>
            {
                ["rfcReceptor"] = dto.Receptor.Rfc,
                ["regimenFiscalReceptor"] = regimen,
                ["regimenEsperado"] = RegimenEsperado
            });
    }
}
