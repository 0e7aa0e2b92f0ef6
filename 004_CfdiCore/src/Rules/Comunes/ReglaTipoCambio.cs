using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-MON-001</c>: si la Moneda no es MXN ni XXX, el
/// <c>TipoCambio</c> debe estar presente y ser mayor que cero.
/// </summary>
/// <remarks>
/// La regla se enfoca en el tipo de cambio: aquí solo se decide la
/// presencia/positividad de <c>TipoCambio</c>.
/// </remarks>
public sealed class ReglaTipoCambio : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-MON-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Cuando Moneda != MXN y != XXX, TipoCambio debe estar presente y ser mayor que cero.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // Only Factura and Documento supply Moneda. Other tipos, or unparsed models, do not apply.
        var info = ExtraerInfo(ctx);
        if (info is null) return false;

        var m = info.Value.Moneda;
        // Ordinal, case-sensitive comparison: "mxn" is not taken as MXN, so the rule would apply
        // and require TipoCambio.
        return m != "MXN" && m != "XXX";
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var info = ExtraerInfo(ctx)!.Value;
        // Only a strictly positive value passes. Zero and negative values fail just like an absent
        // value.
        if (info.TipoCambio is { } tc && tc > 0m)
            return ResultadoRegla.Ok(Codigo);

        // The message tells the two causes apart: absent, or present but not positive.
        var motivo = info.TipoCambio is null
            ? "TipoCambio está ausente"
            : $"TipoCambio es {info.TipoCambio}, debe ser mayor que cero";
        // Datos stores the value as text, with "<null>" when it is absent, so the dictionary never
        // holds null.
        var tcStr = info.TipoCambio?.ToString() ?? "<null>";
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Para Moneda '{info.Moneda}', {motivo}.",
            xpath: null,
            datos: new Dictionary<string, object>
            {
                ["moneda"] = info.Moneda,
                ["tipoCambio"] = tcStr,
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
