/*
 * Flags payment-level withholdings that repeat a tax key within one payment. AplicaA requires a
 * Pago document with a payment model and a payment whose ImpuestosP has withholdings. A null
 * ImpuestosP yields a null count, which compares as not greater than zero. Validar groups each
 * payment's RetencionesP by Clave and reports every key that appears more than once, together with
 * its count.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-IMP-007 — No deben repetirse impuestos en RetencionesP
/// Path: /Complemento/Pagos/Pago/ImpuestosP/RetencionesP/RetencionP/@ImpuestoP
/// Totales: Exactamente 1 por impuesto por pago
/// </summary>
public sealed class ReglaRetencionPUnicaPorImpuesto : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-007";

    public string Descripcion => "RetencionesP: cada clave de impuesto debe aparecer una sola vez por pago.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null &&
               ctx.Pago.Pagos.Any(p => p.ImpuestosP?.RetencionesP.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = [];

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            if (p.ImpuestosP is not null)
            {
                // Agrupar por clave de impuesto
                var duplicados = p.ImpuestosP.RetencionesP
                    .GroupBy(r => r.Clave)
                    .Where(g => g.Count() > 1);

                foreach (var dup in duplicados)
                {
                    fallas.Add($"Pago #{i + 1}: RetencionP duplicada para impuesto '{dup.Key}' ({dup.Count()} registros).");
                }
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
