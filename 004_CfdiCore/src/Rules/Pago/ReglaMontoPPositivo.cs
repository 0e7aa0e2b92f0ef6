/*
 * Fails a Pago-type CFDI when any individual payment has a Monto of zero or less, and collects
 * every offending payment rather than stopping at the first. Validar relies on AplicaA having
 * confirmed that ctx.Pago exists and holds payments.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-PG-007: cada <c>Pago.Monto</c> debe ser mayor a 0.
/// </summary>
public sealed class ReglaMontoPPositivo : IReglaSat
{
    public string Codigo => "CFDI40-P-PG-007";
    public string Descripcion => "Monto de cada pago debe ser > 0.";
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
            // Zero counts as invalid: Montos of 10, 0 and -5 give failures for payments #2 and #3,
            // joined with " | " into one message.
            if (individual.Monto <= 0m)
            {
                fallas.Add($"Pago #{i + 1}: Monto debe ser > 0 (recibido {individual.Monto}).");
            }
        }

        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
