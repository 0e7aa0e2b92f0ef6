/*
 * Checks the opposite case: a related document whose ObjetoImpDR is in the not-subject set must
 * have no TrasladosDR and no RetencionesDR. AplicaA runs the rule only for Pago documents that
 * have a payment model and some related document with a tax line. Documents with no DR taxes at
 * all therefore skip Validar. Validar gathers one message per offending document and returns them
 * joined as one Fatal failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaObjetoImpDrSinImpuestos : IReglaSat
{
    /// <summary>
    /// Only keys listed here trigger the check. "02", a null value or any unlisted key is never
    /// flagged by this rule.
    /// </summary>
    private static readonly HashSet<string> ClavesNoSujetasImpuesto = new(StringComparer.Ordinal)
    {
        "01", "03", "04", "05"
    };

    public string Codigo => "CFDI40-P-DR-012";

    public string Descripcion => "Si ObjetoImpDR ∉ {02}, el DR no debe llevar TrasladosDR ni RetencionesDR.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago
            && ctx.Pago is not null
            && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
                dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0));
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
                if (ClavesNoSujetasImpuesto.Contains(dr.ObjetoImpDR)
                    && (dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0))
                {
                    fallas.Add($"Pago #{i + 1}, DR #{j + 1}: ObjetoImpDR='{dr.ObjetoImpDR}' no debe llevar ImpuestosDR.");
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
