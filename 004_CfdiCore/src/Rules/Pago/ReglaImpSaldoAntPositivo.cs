/*
 * Rejects a payment receipt as soon as any related document has an ImpSaldoAnt of zero or less.
 * Payments and documents are scanned in order, and the first offender ends the check. A receipt
 * with several bad documents therefore reports only the first, identified by its 1-based payment
 * and document positions.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-007: <c>ImpSaldoAnt &gt; 0</c> en cada <c>DoctoRelacionado</c>.
/// </summary>
public sealed class ReglaImpSaldoAntPositivo : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-007";
    public string Descripcion => "ImpSaldoAnt debe ser > 0.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var p = ctx.Pago!;
        for (int i = 0; i < p.Pagos.Count; i++)
        {
            var pagoIndividual = p.Pagos[i];
            for (int j = 0; j < pagoIndividual.DocumentosRelacionados.Count; j++)
            {
                var dr = pagoIndividual.DocumentosRelacionados[j];
                // Zero is rejected as well as negative values, matching the strict
                // greater-than-zero requirement.
                if (dr.ImpSaldoAnt <= 0m)
                {
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: ImpSaldoAnt debe ser > 0 (recibido {dr.ImpSaldoAnt:F2}).",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["impSaldoAnt"] = dr.ImpSaldoAnt
                        });
                }
            }
        }
        // Reached only after every document of every payment passed the check.
        return ResultadoRegla.Ok(Codigo);
    }
}
