/*
 * Rejects "Exento" as the factor type of any withholding on a payment's related documents. AplicaA
 * limits the rule to Pago documents with a payment model in which some related document has at
 * least one RetencionDR. Validar scans every withholding of every related document, adding one
 * message per match, so a single DR can produce several entries.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaRetencionDrNoExento : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-017";

    public string Descripcion => "RetenciónDR: TipoFactorDR no puede ser 'Exento'.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                dr.RetencionesDR.Count > 0));
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = [];

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (int j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];
                for (int w = 0; w < dr.RetencionesDR.Count; w++)
                {
                    // The ordinal comparison is case-sensitive, so "exento" passes. Positions are
                    // 1-based: the second withholding of the first DR of payment 3 reads Pago #3,
                    // DR #1, RetenciónDR #2.
                    if (string.Equals(dr.RetencionesDR[w].TipoFactor, "Exento", StringComparison.Ordinal))
                    {
                        fallas.Add(
                            $"Pago #{i + 1}, DR #{j + 1}, RetenciónDR #{w + 1}: " +
                            "TipoFactorDR no puede ser 'Exento' en retención.");
                    }
                }
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
