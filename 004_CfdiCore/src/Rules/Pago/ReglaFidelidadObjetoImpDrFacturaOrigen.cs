/*
 * Compares each related document's ObjetoImpDR with the ObjetoImp value captured from its origin
 * CFDI. Every mismatch goes into one failure instead of stopping at the first. Documents with no
 * origin value are skipped.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaFidelidadObjetoImpDrFacturaOrigen : IReglaSat
{
    public string Codigo => "CFDI40-P-FID-003";
    public string Descripcion => "ObjetoImpDR de cada DR debe coincidir con el ObjetoImp derivado del CFDI origen.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only when at least one related document carries an ObjetoImpOrigen; without one
    /// there is nothing to compare against.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr => dr.ObjetoImpOrigen is not null));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        var fallas = new List<string>();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            for (int d = 0; d < p.DocumentosRelacionados.Count; d++)
            {
                var dr = p.DocumentosRelacionados[d];
                var expected = dr.ObjetoImpOrigen;
                if (expected is null) continue;
                // The comparison is ordinal, so exact spelling and case count and "02" differs
                // from "2"; a null ObjetoImpDR against a non-null origin value is a mismatch.
                if (!string.Equals(dr.ObjetoImpDR, expected, StringComparison.Ordinal))
                {
                    fallas.Add($"Pago #{i + 1}, DR #{d + 1} (UUID={dr.IdDocumento}): " +
                               $"ObjetoImpDR='{dr.ObjetoImpDR}' no coincide con el ObjetoImp " +
                               $"del CFDI origen ('{expected}').");
                }
            }
        }

        // The messages are joined with " | " for the text and are also kept as a list under
        // "fallas" in datos.
        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            mensaje: string.Join(" | ", fallas),
            xpath: null,
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
