/*
 * Rejects a CtaBeneficiario on any payment whose FormaDePagoP is outside a fixed set of six codes,
 * and gathers every offender into one fatal result joined with " | ".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-005 — CtaBeneficiario solo se permite para formas de pago
/// bancarizadas {02,03,04,05,28,29}.
/// </summary>
public sealed class ReglaCtaBeneficiarioProhibidaSinFormaPago : IReglaSat
{
    /// <summary>
    /// Ordinal lookup needs an exact match, so "2" or " 02" is not in the set. This set omits "06",
    /// which the ordenante rule allows.
    /// </summary>
    private static readonly HashSet<string> FormasPermitidas = new(StringComparer.Ordinal)
    { "02", "03", "04", "05", "28", "29" };

    public string Codigo => "CFDI40-P-BAN-005";
    public string Descripcion => "CtaBeneficiario no debe existir si FormaDePagoP ∉ {02,03,04,05,28,29}.";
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
            // A null FormaDePagoP maps to the empty string, which is never in the set. Thus
            // FormaDePagoP "01" or null with CtaBeneficiario "123" fails, as does "06"; a blank
            // account always passes.
            if (!FormasPermitidas.Contains(p.FormaDePagoP ?? string.Empty) && !string.IsNullOrWhiteSpace(p.CtaBeneficiario))
            {
                fallas.Add(
                    $"Pago #{ip + 1}: CtaBeneficiario no debe existir cuando FormaDePagoP='{p.FormaDePagoP}' " +
                    $"(permitido solo en: 02,03,04,05,28,29)");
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
