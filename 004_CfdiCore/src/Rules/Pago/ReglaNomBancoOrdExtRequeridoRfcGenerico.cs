/*
 * Requires a non-blank NombreBancoOrdenante on each payment whose RfcEmisorCtaOrd matches the
 * generic foreign RFC constant, and gathers all violations into a single failure. Any other RFC
 * skips the payment, including null or a differently cased value, because the match is ordinal.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-BAN-002: cuando <c>Pago.RfcEmisorCtaOrd</c> == <c>XEXX010101000</c>
/// (RFC genérico cuentas extranjeras), <c>NomBancoOrdExt</c> es obligatorio.
/// </summary>
public sealed class ReglaNomBancoOrdExtRequeridoRfcGenerico : IReglaSat
{
    private const string RfcGenericoExtranjero = "XEXX010101000";

    public string Codigo => "CFDI40-P-BAN-002";
    public string Descripcion => "NombreBancoOrdenante requerido cuando RfcEmisorCtaOrd == XEXX010101000.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            var individual = pago.Pagos[i];
            // Because non-matching payments are skipped first, a missing bank name is accepted
            // whenever the RFC is anything other than exactly this constant.
            if (!string.Equals(individual.RfcEmisorCtaOrd, RfcGenericoExtranjero, StringComparison.Ordinal))
            {
                continue;
            }

            // Whitespace-only names count as missing, so a value of "  " still adds an entry to
            // fallas.
            if (string.IsNullOrWhiteSpace(individual.NombreBancoOrdenante))
            {
                fallas.Add($"Pago #{i + 1}: NombreBancoOrdenante (NomBancoOrdExt) requerido cuando " +
                           $"RfcEmisorCtaOrd='{RfcGenericoExtranjero}'");
            }
        }

        // An empty fallas list yields Ok. Otherwise the messages are joined with " | ", and the
        // list itself is returned under the "fallas" key.
        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
