/*
 * For facturas whose MetodoPago is 'PPD' in any letter case, FormaPago must be exactly '99'. Any
 * other value, including an absent one, yields a Fatal Falla at @FormaPago.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Si MetodoPago = 'PPD' el campo FormaPago debe contener '99' (Por definir).
/// En pre-firma basta con comprobar MetodoPago="PPD" y FormaPago="99".
///
/// Código registrado: CFDI40-F-MET-001.
/// </summary>
public sealed class ReglaMetodoPagoPpdFormaPago99 : IReglaSat
{
    public string Codigo => "CFDI40-F-MET-001";

    public string Descripcion => "Si MetodoPago es 'PPD' la FormaPago debe ser '99' (Por definir).";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The match ignores case, so 'ppd' also enters here, although ReglaMetodoPagoLiteral rejects
    /// that spelling separately.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && string.Equals(ctx.Factura.MetodoPago, "PPD", StringComparison.OrdinalIgnoreCase);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;

        // Ordinal comparison, so "099" or " 99" fail.
        if (string.Equals(factura.FormaPago, "99", StringComparison.Ordinal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Null or empty FormaPago reads "(ausente)" only in the message; the data records an empty
        // string.
        var formaPagoEncontrada = string.IsNullOrEmpty(factura.FormaPago) ? "(ausente)" : factura.FormaPago;
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"MetodoPago='PPD' requiere FormaPago='99'; se recibió '{formaPagoEncontrada}'.",
            "/cfdi:Comprobante/@FormaPago",
            new Dictionary<string, object?>
            {
                ["metodoPago"] = factura.MetodoPago,
                ["formaPagoEsperada"] = "99",
                ["formaPagoEncontrada"] = factura.FormaPago ?? string.Empty,
            });
    }
}
