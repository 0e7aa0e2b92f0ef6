/*
 * Fails an invoice whose TipoCambio has a DecimalScale.ScaleSignificativo above six. Invoices
 * without a TipoCambio skip the rule.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Comunes;

public sealed class ReglaTipoCambioMaximoSeisDecimales : IReglaSat
{
    public string Codigo => "CFDI40-COM-TC-004";
    public string Descripcion => "TipoCambio no debe exceder 6 decimales significativos.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    /// <summary>
    /// Only Factura.TipoCambio is read, whatever ctx.Tipo is. A null Factura or TipoCambio skips
    /// the rule, and the null-forgiving reads in Validar depend on that.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ctx.Factura?.TipoCambio is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var tc = ctx.Factura!.TipoCambio!.Value;
        var scale = DecimalScale.ScaleSignificativo(tc);
        // Six is the largest accepted scale: 6 returns Ok and 7 fails. On failure the value, the
        // scale used and the limit go into the data dictionary.
        if (scale > 6)
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"TipoCambio={tc} tiene {scale} decimales; XSD SAT permite máximo 6.",
                null,
                new Dictionary<string, object>
                {
                    ["tipoCambio"] = tc,
                    ["decimalesUsados"] = scale,
                    ["maximoPermitido"] = 6
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
