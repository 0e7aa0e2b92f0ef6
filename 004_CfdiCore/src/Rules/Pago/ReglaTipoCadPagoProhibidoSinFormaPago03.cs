/*
 * Flags every payment that carries a payment-chain type while its payment form is anything other
 * than "03". All offending payments are collected and returned as a single fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTipoCadPagoProhibidoSinFormaPago03 : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-006";
    public string Descripcion => "TipoCadenaPago no debe existir si FormaDePagoP ≠ '03'.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = new();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            // The comparison is exact and ordinal, so "3" or " 03" do not count as "03", and a
            // null form is simply not "03".
            bool formaDePago03 = string.Equals(p.FormaDePagoP, "03", StringComparison.Ordinal);

            // A chain type that is empty or only whitespace is treated as absent. For example,
            // form "01" with chain type "" passes, while form "01" with chain type "01" fails.
            if (!formaDePago03 && !string.IsNullOrWhiteSpace(p.TipoCadenaPago))
            {
                fallas.Add(
                    $"Pago #{i + 1}: TipoCadenaPago no debe existir cuando FormaDePagoP='{p.FormaDePagoP}' " +
                    $"(solo permitido cuando FormaDePagoP='03')");
            }
        }

        // One result covers all payments; the messages are joined with " | " and also attached
        // under "fallas".
        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
