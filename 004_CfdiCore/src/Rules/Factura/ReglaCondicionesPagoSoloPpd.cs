/*
 * Warns when an invoice declares CondicionesDePago while MetodoPago is "PUE". AplicaA selects only
 * invoices with non-blank payment conditions, and Validar then inspects the payment method.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaCondicionesPagoSoloPpd : IReglaSat
{
    public string Codigo => "CFDI40-F-CON-001";
    public string Descripcion => "CondicionesDePago presente con MetodoPago=PUE (sospechoso).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    /// <summary>
    /// A warning rather than a fatal error, since the combination is only treated as suspicious.
    /// </summary>
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Advertencia;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is { CondicionesDePago: not null and var c }
           && !string.IsNullOrWhiteSpace(c);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // The comparison is exact and ordinal, so "pue" or " PUE" is not flagged, and a null
        // MetodoPago passes.
        if (string.Equals(factura.MetodoPago, "PUE", StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"CondicionesDePago='{factura.CondicionesDePago}' presente con MetodoPago=PUE; " +
                "sólo aplica a PPD.",
                null,
                new Dictionary<string, object?>
                {
                    ["metodoPago"] = factura.MetodoPago,
                    ["condicionesDePago"] = factura.CondicionesDePago,
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
