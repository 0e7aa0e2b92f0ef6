/*
 * Rejects each payment that carries a CadenaPago while its TipoCadenaPago is missing, and collects
 * every offender into a single fatal result whose messages are joined with " | ".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-010 — CadenaPago no debe existir si TipoCadenaPago está ausente.
/// </summary>
public sealed class ReglaCadPagoProhibidoSinTipoCadPago : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-010";
    public string Descripcion => "CadenaPago no debe existir cuando TipoCadenaPago está ausente.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        // Requires a Pago comprobante, a non-null complement and at least one payment; Validar
        // relies on this for its ctx.Pago! dereference.
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            // Whitespace-only values count as absent on both sides: TipoCadenaPago "" with
            // CadenaPago "abc" fails, while "  " with "  " passes.
            if (string.IsNullOrWhiteSpace(p.TipoCadenaPago) && !string.IsNullOrWhiteSpace(p.CadenaPago))
            {
                fallas.Add($"Pago #{ip + 1}: CadenaPago no debe existir cuando TipoCadenaPago está ausente");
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
