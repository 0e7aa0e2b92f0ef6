/*
 * Checks the transferred taxes of a payment document: every TrasladosP entry must have a Base
 * greater than zero and an Importe of zero or above. Validar walks the payments and their
 * transfers in order and returns a fatal failure at the first bad value, reporting one-based
 * payment and transfer positions. Payments whose ImpuestosP is null are skipped.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-IMP-001: TrasladosP: BaseP > 0 e ImporteP >= 0.
/// </summary>
public sealed class ReglaTrasladosPSumaCuadra : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-001";
    public string Descripcion => "TrasladosP: BaseP > 0 e ImporteP ≥ 0.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule runs only when some payment has a non-empty TrasladosP list; the null-conditional
    /// keeps payments without ImpuestosP out of that test.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.ImpuestosP?.TrasladosP is { Count: > 0 });

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            if (p.ImpuestosP is null) continue;
            for (int j = 0; j < p.ImpuestosP.TrasladosP.Count; j++)
            {
                var t = p.ImpuestosP.TrasladosP[j];
                // Base is checked before Importe, so a transfer that breaks both rules reports
                // only Base. Example: a zero Base in the third transfer of the second payment is
                // reported as "Pago #2, Traslado #3".
                if (t.Base <= 0m)
                {
                    return ResultadoRegla.Falla(
                        Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, Traslado #{j + 1}: BaseP debe ser > 0 (recibido {t.Base:F2}).",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceTraslado"] = j + 1,
                            ["base"] = t.Base
                        });
                }
                if (t.Importe < 0m)
                {
                    return ResultadoRegla.Falla(
                        Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, Traslado #{j + 1}: ImporteP debe ser ≥ 0 (recibido {t.Importe:F2}).",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceTraslado"] = j + 1,
                            ["importe"] = t.Importe
                        });
                }
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
