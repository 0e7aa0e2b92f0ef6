/*
 * Forbids RfcEmisorCtaBen on payments whose FormaDePagoP falls outside the allowed set. AplicaA
 * needs a Pago document with a payment model and at least one payment. Validar checks each payment
 * and collects one message per payment that carries a non-blank RfcEmisorCtaBen under a disallowed
 * form. The messages are returned joined with " | ", and the same list is placed in datos.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-004: RfcEmisorCtaBen NO debe existir si la forma de pago
/// NO está en {02, 03, 04, 05, 28, 29}.
/// </summary>
public sealed class ReglaRfcEmisorCtaBenProhibidoSinFormaPago : IReglaSat
{
    /// <summary>
    /// Matching is ordinal and exact, so codes must be two-character strings; "2" does not match
    /// "02".
    /// </summary>
    private static readonly HashSet<string> FormasPermitidas = new(StringComparer.Ordinal)
    {
        "02", "03", "04", "05", "28", "29"
    };

    public string Codigo => "CFDI40-P-BAN-004";

    public string Descripcion => "RfcEmisorCtaBen no debe existir si FormaDePagoP ∉ {02,03,04,05,28,29}.";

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

            // A null FormaDePagoP becomes the empty string, which is not in the set, so a payment
            // without a form still fails if it carries the RFC. A blank RFC counts as absent.
            if (!FormasPermitidas.Contains(p.FormaDePagoP ?? string.Empty))
            {
                if (!string.IsNullOrWhiteSpace(p.RfcEmisorCtaBen))
                {
                    fallas.Add(
                        $"Pago #{i + 1}: RfcEmisorCtaBen no debe existir cuando FormaDePagoP='{p.FormaDePagoP}' " +
                        $"(permitido solo en: 02,03,04,05,28,29)");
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
