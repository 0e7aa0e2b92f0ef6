/*
 * For facturas whose MetodoPago is 'PUE' in any letter case, FormaPago must be present and
 * different from '99'. Validar tests absence first and then '99'. Each case gives its own message
 * for the same @FormaPago path, and otherwise returns Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Si MetodoPago = 'PUE' el campo FormaPago debe contener una clave diferente
/// a 99. Operacionalmente: cuando MetodoPago="PUE" el XML debe llevar
/// FormaPago presente Y distinto de "99". Ausente y 99 fallan.
///
/// Código registrado: CFDI40-F-MET-002.
/// </summary>
public sealed class ReglaMetodoPagoPueFormaPagoNo99 : IReglaSat
{
    public string Codigo => "CFDI40-F-MET-002";

    public string Descripcion =>
        "Si MetodoPago es 'PUE' la FormaPago debe estar presente y distinta de '99'.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// 'pue' enters as well, because the match ignores case.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && string.Equals(ctx.Factura.MetodoPago, "PUE", StringComparison.OrdinalIgnoreCase);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;

        // Null and "" both count as absent, but whitespace such as " " passes both checks and
        // returns Ok.
        if (string.IsNullOrEmpty(factura.FormaPago))
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "MetodoPago='PUE' requiere FormaPago presente; está ausente.",
                "/cfdi:Comprobante/@FormaPago",
                new Dictionary<string, object?>
                {
                    ["metodoPago"] = factura.MetodoPago,
                    ["formaPagoEncontrada"] = string.Empty,
                });
        }

        // Ordinal equality, so variants like "099" or " 99" are not treated as '99' and pass.
        if (string.Equals(factura.FormaPago, "99", StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                "MetodoPago='PUE' no admite FormaPago='99' (Por definir); usar la forma concreta.",
                "/cfdi:Comprobante/@FormaPago",
                new Dictionary<string, object?>
                {
                    ["metodoPago"] = factura.MetodoPago,
                    ["formaPagoEncontrada"] = factura.FormaPago,
                });
        }

        // Any other non-empty FormaPago is accepted here; this rule does not check it against a
        // catalog.
        return ResultadoRegla.Ok(Codigo);
    }
}
