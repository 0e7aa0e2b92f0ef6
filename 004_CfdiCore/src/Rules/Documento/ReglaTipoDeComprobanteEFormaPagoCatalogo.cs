/*
 * Checks that a credit note's FormaPago is a key that the injected c_FormaPago catalog reports as
 * existing. The catalog is supplied once through the constructor and queried on every Validar
 * call.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// FormaPago en NC debe existir en c_FormaPago del catálogo vigente.
/// </summary>
public sealed class ReglaTipoDeComprobanteEFormaPagoCatalogo : IReglaSat
{
    private readonly ICatalogoFormaPago _catalogo;

    public string Codigo => "CFDI40-D-FOR-002";
    public string Descripcion => "FormaPago de NC debe existir en c_FormaPago.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public ReglaTipoDeComprobanteEFormaPagoCatalogo(ICatalogoFormaPago catalogo)
    {
        // A null catalog makes construction fail, so Validar can call it without a guard.
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;
        // A null or whitespace value short-circuits to failure before the catalog is asked, so
        // Existe never receives one.
        if (string.IsNullOrWhiteSpace(nc.FormaPago) || !_catalogo.Existe(nc.FormaPago))
        {
            // A null value is shown as "(null)" in both the message and the data.
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: $"FormaPago '{nc.FormaPago ?? "(null)"}' no existe en catálogo c_FormaPago.",
                datos: new Dictionary<string, object?>
                {
                    ["formaPago"] = nc.FormaPago ?? "(null)"
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
