/*
 * Rejects each payment that has a CertificadoPago while its TipoCadenaPago is missing, and
 * collects all offenders into one fatal result joined with " | ".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-BAN-008 — CertificadoPago no debe existir si TipoCadenaPago está ausente.
/// </summary>
public sealed class ReglaCertPagoProhibidoSinTipoCadPago : IReglaSat
{
    public string Codigo => "CFDI40-P-BAN-008";
    public string Descripcion => "CertificadoPago no debe existir cuando TipoCadenaPago está ausente.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        // Validar relies on this gate, since it dereferences ctx.Pago with the null-forgiving
        // operator.
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int ip = 0; ip < pago.Pagos.Count; ip++)
        {
            var p = pago.Pagos[ip];
            // Whitespace-only strings count as absent, so TipoCadenaPago "" with CertificadoPago
            // "MII..." fails, while an all-blank certificate passes.
            if (string.IsNullOrWhiteSpace(p.TipoCadenaPago) && !string.IsNullOrWhiteSpace(p.CertificadoPago))
            {
                fallas.Add($"Pago #{ip + 1}: CertificadoPago no debe existir cuando TipoCadenaPago está ausente");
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
