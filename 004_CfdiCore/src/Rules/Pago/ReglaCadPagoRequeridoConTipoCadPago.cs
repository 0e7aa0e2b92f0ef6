/*
 * Requires a CadenaPago on each payment whose TipoCadenaPago is present, the converse of
 * CFDI40-P-BAN-010, and gathers all offenders into one fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-009 — CadenaPago requerida cuando TipoCadenaPago existe.
/// </summary>
public sealed class ReglaCadPagoRequeridoConTipoCadPago : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-009";
    public string Descripcion => "CadenaPago requerida cuando TipoCadenaPago existe.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        // Validar depends on this check having passed, because it dereferences ctx.Pago without a
        // null test.
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            // Whitespace-only counts as absent: TipoCadenaPago "01" with CadenaPago "  " fails,
            // and TipoCadenaPago "  " is never checked at all.
            if (!string.IsNullOrWhiteSpace(p.TipoCadenaPago) && string.IsNullOrWhiteSpace(p.CadenaPago))
            {
                fallas.Add($"Pago #{ip + 1}: CadenaPago requerida cuando TipoCadenaPago='{p.TipoCadenaPago}' existe");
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
