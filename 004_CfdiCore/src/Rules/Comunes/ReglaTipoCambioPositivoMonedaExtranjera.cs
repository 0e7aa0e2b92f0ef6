/*
 * Requires a positive TipoCambio on invoices in a foreign currency. A missing value and a
 * non-positive value are reported as separate fatal failures.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Cuando Moneda ≠ MXN y ≠ XXX, TipoCambio debe estar presente y ser &gt; 0.
/// </summary>
public sealed class ReglaTipoCambioPositivoMonedaExtranjera : IReglaSat
{
    public string Codigo => "CFDI40-COM-TC-003";
    public string Descripcion => "TipoCambio debe estar presente y > 0 cuando Moneda != MXN.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The currency comparison is ordinal, so "mxn" in lower case counts as foreign. A null Moneda
    /// also passes both tests and brings the rule into play. Documents and other comprobante kinds
    /// are never checked here.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && !string.Equals(ctx.Factura.Moneda, "MXN", StringComparison.Ordinal)
        && !string.Equals(ctx.Factura.Moneda, "XXX", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        // Absence is checked before the sign so that reading Value below cannot happen on null. A
        // missing TipoCambio reports only the currency.
        if (f.TipoCambio is null)
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"TipoCambio requerido cuando Moneda='{f.Moneda}' (no MXN).", null,
                new Dictionary<string, object> { ["moneda"] = f.Moneda });
        }
        // Zero is rejected along with negative values: 0 fails, while 0.000001 passes this rule.
        if (f.TipoCambio.Value <= 0)
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"TipoCambio debe ser > 0 cuando Moneda='{f.Moneda}'. Recibido: {f.TipoCambio.Value}.", null,
                new Dictionary<string, object>
                {
                    ["moneda"] = f.Moneda,
                    ["tipoCambio"] = f.TipoCambio.Value
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
