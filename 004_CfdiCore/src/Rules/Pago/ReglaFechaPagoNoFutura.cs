/*
 * Rejects a payment CFDI when any payment's FechaPago is more than 24 hours past the local clock
 * of the machine running the check, and reports only the first offending entry.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaFechaPagoNoFutura : IReglaSat
{
    public string Codigo => "CFDI40-P-PG-002";
    public string Descripcion => "FechaPago no puede ser futura más allá de 24 horas.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        // The limit is computed once, before the loop, so every entry is compared against the same
        // instant; for example, Now at 10:00 on day 1 gives a limit of 10:00 on day 2, and a
        // FechaPago exactly equal to it still passes because the test is strictly greater.
        var limite = DateTime.Now.AddHours(24);
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            if (p.FechaPago > limite)
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Pago #{i + 1}: FechaPago '{p.FechaPago:yyyy-MM-ddTHH:mm:ss}' es futura más allá de 24h (límite '{limite:yyyy-MM-ddTHH:mm:ss}').",
                    xpath: null,
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"] = i + 1,
                        ["fechaPago"]  = p.FechaPago.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["limite"]     = limite.ToString("yyyy-MM-ddTHH:mm:ss")
                    });
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
