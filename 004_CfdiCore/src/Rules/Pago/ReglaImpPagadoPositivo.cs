/*
 * Rejects a payment receipt as soon as any related document carries a zero or negative ImpPagado.
 * Validar scans payments and their documents in order and returns on the first offender, so only
 * that one is reported. The data dictionary holds its 1-based payment and document positions and
 * the received value.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-008: <c>ImpPagado &gt; 0</c> en cada <c>DoctoRelacionado</c> de Pago.
/// </summary>
public sealed class ReglaImpPagadoPositivo : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-008";
    public string Descripcion => "ImpPagado debe ser > 0.";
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
                // Zero fails as well as negatives, so a document with nothing applied to it is not
                // accepted.
                if (dr.ImpPagado <= 0m)
                {
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: ImpPagado debe ser > 0 (recibido {dr.ImpPagado:F2}).",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["impPagado"] = dr.ImpPagado,
                        });
                }
            }
        }
        // Reached only when every document of every payment passed.
        return ResultadoRegla.Ok(Codigo);
    }
}
