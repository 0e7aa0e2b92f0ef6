/*
 * Reports, for each payment, any payment-level transfer whose (key, factor, rate) triple appears
 * more than once. Entries are grouped by that triple, and each group larger than one adds one
 * message. All messages are returned together as a single fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTrasladoPUnicoPorCombinacion : IReglaSat
{
    public string Codigo => "CFDI40-P-IMP-008";
    public string Descripcion => "TrasladosP: cada combinación (Clave, TipoFactor, TasaOCuota) debe aparecer una sola vez por pago.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The null-conditional yields a nullable count, and a null count compared with &gt; 0 is
    /// false, so payments without a tax node never trigger the rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.ImpuestosP?.TrasladosP.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        List<string> fallas = [];

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            // A payment with no tax node has nothing to group.
            if (p.ImpuestosP is null) continue;

            // Agrupar por combinación única: Impuesto + TipoFactor + TasaOCuota
            var grupos = p.ImpuestosP.TrasladosP
                .GroupBy(t => (t.Clave, t.TipoFactor, t.TasaOCuota))
                .Where(g => g.Count() > 1);

            // Grouping uses the tuple's default equality. Strings must match exactly, and decimal
            // rates compare by value, so 0.16 and 0.160000 fall into the same group. Two entries
            // with a null rate also group together.
            foreach (var g in grupos)
            {
                // The rate is shown with its default formatting, so three copies of
                // "002/Tasa/0.160000" produce one message ending "(3 registros)".
                var (clave, tf, tasa) = g.Key;
                fallas.Add(
                    $"Pago #{i + 1}: TrasladoP duplicado para combinación impuesto/factor/tasa " +
                    $"'{clave}/{tf}/{tasa}' ({g.Count()} registros).");
            }
        }

        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
