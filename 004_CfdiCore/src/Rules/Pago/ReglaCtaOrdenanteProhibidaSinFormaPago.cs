/*
 * Rejects a CtaOrdenante on any payment whose FormaDePagoP is outside a fixed set of seven codes,
 * collecting every offender into one fatal result joined with " | ". The set includes "06", unlike
 * the six-code set used for CtaBeneficiario.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-003 — CtaOrdenante solo se permite para formas de pago bancarizadas
/// {02,03,04,05,06,28,29}; prohibida en efectivo (01), formas no bancarizadas (07..27, 99) y desconocidas.
/// </summary>
public sealed class ReglaCtaOrdenanteProhibidaSinFormaPago : IReglaSat
{
    /// <summary>
    /// The comparison is ordinal and exact: "6" or "06 " is not a member.
    /// </summary>
    private static readonly HashSet<string> FormasPermitidas = new(StringComparer.Ordinal)
    { "02", "03", "04", "05", "06", "28", "29" };

    public string Codigo => "CFDI40-P-BAN-003";
    public string Descripcion => "CtaOrdenante no debe existir si FormaDePagoP ∉ {02,03,04,05,06,28,29}.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            // A null FormaDePagoP becomes the empty string, which is never a member, so any
            // non-blank account on a payment without a form fails. For example, "01" with account
            // "123" fails, while "06" with the same account passes.
            if (!FormasPermitidas.Contains(p.FormaDePagoP ?? string.Empty) && !string.IsNullOrWhiteSpace(p.CtaOrdenante))
            {
                fallas.Add(
                    $"Pago #{ip + 1}: CtaOrdenante no debe existir cuando FormaDePagoP='{p.FormaDePagoP}' " +
                    $"(permitido solo en: 02,03,04,05,06,28,29)");
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            null,
            new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
