/*
 * Checks each payment's exchange rate against its currency. For "MXN" the rate must be exactly 1;
 * for any other currency it must be greater than zero. The first payment that breaks either
 * condition ends validation with a fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTipoCambioPCoherente : IReglaSat
{
    public string Codigo => "CFDI40-P-PG-004";
    public string Descripcion => "TipoCambioP coherente con MonedaP.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            // The match is ordinal and case-sensitive, so "mxn" falls into the foreign-currency
            // branch.
            bool monedaMx = string.Equals(p.MonedaP, "MXN", StringComparison.Ordinal);

            // Decimal equality ignores scale, so a rate of 1.000000 passes here, while 1.01 fails.
            if (monedaMx && p.TipoCambioP != 1m)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Pago #{i + 1}: TipoCambioP debe ser 1 cuando MonedaP='MXN' (recibido {p.TipoCambioP}).",
                    datos: new Dictionary<string, object?> { ["indicePago"] = i + 1, ["monedaP"] = p.MonedaP, ["tipoCambioP"] = p.TipoCambioP });
            }

            // For a foreign currency, a rate of 0 or a negative rate fails; any positive rate
            // passes, whatever its size.
            if (!monedaMx && p.TipoCambioP <= 0m)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Pago #{i + 1}: TipoCambioP requerido y > 0 cuando MonedaP='{p.MonedaP}' (recibido {p.TipoCambioP}).",
                    datos: new Dictionary<string, object?> { ["indicePago"] = i + 1, ["monedaP"] = p.MonedaP, ["tipoCambioP"] = p.TipoCambioP });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
