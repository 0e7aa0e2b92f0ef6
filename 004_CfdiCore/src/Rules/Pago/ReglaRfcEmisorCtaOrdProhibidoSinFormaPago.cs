/*
 * Forbids RfcEmisorCtaOrd on payments whose FormaDePagoP falls outside its allowed set, which
 * differs from the beneficiary-account rule by also accepting "06". AplicaA needs a Pago document
 * with a payment model and at least one payment. Validar flags each payment with a non-blank
 * RfcEmisorCtaOrd under a disallowed form and returns every message in one failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-001: RfcEmisorCtaOrd NO debe existir si la forma de pago
/// NO está en {02, 03, 04, 05, 06, 28, 29}.
/// </summary>
public sealed class ReglaRfcEmisorCtaOrdProhibidoSinFormaPago : IReglaSat
{
    private static readonly HashSet<string> FormasPermitidas = new(StringComparer.Ordinal)
    {
        "02", "03", "04", "05", "06", "28", "29"
    };

    public string Codigo => "CFDI40-P-BAN-001";

    public string Descripcion => "RfcEmisorCtaOrd no debe existir si FormaDePagoP ∉ {02,03,04,05,06,28,29}.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = [];

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];

            // Null forms map to the empty string and so count as disallowed. Example: with
            // FormaDePagoP "01" and RfcEmisorCtaOrd filled, the payment is reported, while with
            // "06" it passes.
            if (!FormasPermitidas.Contains(p.FormaDePagoP ?? string.Empty))
            {
                if (!string.IsNullOrWhiteSpace(p.RfcEmisorCtaOrd))
                {
                    fallas.Add(
                        $"Pago #{i + 1}: RfcEmisorCtaOrd no debe existir cuando FormaDePagoP='{p.FormaDePagoP}' " +
                        $"(permitido solo en: 02,03,04,05,06,28,29)");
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
