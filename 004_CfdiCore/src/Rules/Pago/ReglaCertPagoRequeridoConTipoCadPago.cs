/*
 * Requires a CertificadoPago on each payment whose TipoCadenaPago is present, the converse of
 * CFDI40-P-BAN-008, and gathers all offenders into one fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-007 — CertificadoPago requerido cuando TipoCadenaPago existe.
/// </summary>
public sealed class ReglaCertPagoRequeridoConTipoCadPago : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-007";
    public string Descripcion => "CertificadoPago requerido cuando TipoCadenaPago existe.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        // Validar relies on this gate, because it dereferences ctx.Pago without checking for null.
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            // A certificate of only whitespace counts as missing; the message echoes the raw
            // TipoCadenaPago value that triggered the requirement.
            if (!string.IsNullOrWhiteSpace(p.TipoCadenaPago) && string.IsNullOrWhiteSpace(p.CertificadoPago))
            {
                fallas.Add($"Pago #{ip + 1}: CertificadoPago requerido cuando TipoCadenaPago='{p.TipoCadenaPago}' existe");
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            null,
            new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
