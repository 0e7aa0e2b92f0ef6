/*
 * Applies only to Factura and Documento contexts whose model has been parsed and whose Moneda is
 * exactly "MXN", and in that case requires TipoCambio to be absent. AplicaA and Validar both read
 * the Moneda and TipoCambio pair through ExtraerInfo, so the gate and the check see the same
 * values.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-MON-002</c>: si la Moneda es MXN, el <c>TipoCambio</c>
/// debe estar ausente.
/// </summary>
public sealed class ReglaTipoCambioAusenteSiMxn : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-MON-002";

    /// <inheritdoc />
    public string Descripcion => "Cuando Moneda = MXN, TipoCambio debe estar ausente.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        var info = ExtraerInfo(ctx);
        // The comparison is ordinal and case-sensitive, so "mxn" or " MXN" do not trigger the
        // rule. Pago and Traslado never trigger it because ExtraerInfo returns null for them.
        return info is not null && info.Value.Moneda == "MXN";
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving access relies on AplicaA having returned true for this same context.
        var info = ExtraerInfo(ctx)!.Value;
        // Any present value fails, including 1: Moneda MXN with TipoCambio 1 yields a Falla, while
        // a null TipoCambio yields Ok.
        if (info.TipoCambio is null)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Para Moneda 'MXN', TipoCambio debe estar ausente; se encontró '{info.TipoCambio}'.",
            xpath: null,
            datos: new Dictionary<string, object>
            {
                ["moneda"] = info.Moneda,
                ["tipoCambio"] = info.TipoCambio.Value.ToString(),
            });
    }

    private static (string Moneda, decimal? TipoCambio)? ExtraerInfo(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura is not null
            ? (ctx.Factura.Moneda, ctx.Factura.TipoCambio) : null,
        TipoComprobante.Documento => ctx.Documento is not null
            ? (ctx.Documento.Moneda, ctx.Documento.TipoCambio) : null,
        _ => null,
    };
}
