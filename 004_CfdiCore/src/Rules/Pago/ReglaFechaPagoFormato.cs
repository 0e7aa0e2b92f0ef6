/*
 * Checks a payment (Pago) CFDI and fails on the first payment entry whose FechaPago still holds
 * the DateTime default value.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaFechaPagoFormato : IReglaSat
{
    public string Codigo => "CFDI40-P-PG-001";
    public string Descripcion => "FechaPago de cada Pago debe ser DateTime válido (no default).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only for Pago receipts with at least one payment entry, so Validar can dereference
    /// ctx.Pago without a null check.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            // The default is DateTime.MinValue (0001-01-01 00:00:00); the first entry holding it
            // ends the loop, so later entries are not reported.
            if (p.FechaPago == default)
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Pago #{i + 1}: FechaPago no puede ser DateTime default.",
                    xpath: null,
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"] = i + 1,
                        ["fechaPago"]  = p.FechaPago
                    });
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
