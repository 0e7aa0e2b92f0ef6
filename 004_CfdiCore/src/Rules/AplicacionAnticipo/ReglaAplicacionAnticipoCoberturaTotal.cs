using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.AplicacionAnticipo;

/// <summary>
/// CFDI40-F-APA-002 · Método B · Apéndice 6.
/// <para>
/// El renglón que aplica el anticipo debe cubrir inmediatamente el monto recibido:
/// <c>ObjetoImp="01"</c>, <c>Descuento = Importe</c> y sin <c>cfdi:Impuestos</c>.
/// Cualquier desviación indica un armado inconsistente respecto del criterio normativo.
/// </para>
/// </summary>
public sealed class ReglaAplicacionAnticipoCoberturaTotal : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-F-APA-002";

    /// <inheritdoc />
    public string Descripcion =>
        "Renglón de aplicación de anticipo con cobertura total: ObjetoImp '01', Descuento = Importe, sin impuestos.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => AplicacionAnticipo.Es(ctx);

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // AplicaA, through AplicacionAnticipo.Es, has already required an Ingreso with a Factura,
        // so Factura is non-null here.
        FacturaDto f = ctx.Factura!;
        // Problems from every matching concept are collected, not just the first, and all are
        // reported in a single failure.
        List<string> problemas = new();

        for (int i = 0; i < f.Conceptos.Count; i++)
        {
            ConceptoDto c = f.Conceptos[i];
            // Only concepts whose description carries the remanente legend are examined. Ordinary
            // lines on the same invoice are ignored.
            if (!AplicacionAnticipo.ConceptoAplica(c))
            {
                continue;
            }

            // Advance-payment lines with an ObjetoImp other than "01" are skipped, so the coverage
            // and tax checks below apply only to "01" lines.
            if (!string.Equals(c.ObjetoImp, "01", StringComparison.Ordinal))
            {
                continue;
            }

            // Cobertura total: Descuento = Importe
            if (c.Descuento != c.Importe)
            {
                // Decimal equality is exact with no tolerance. A Descuento of 999.99 against an
                // Importe of 1000.00 fails.
                problemas.Add(
                    $"Concepto[{i}] cobertura total (ObjetoImp 01) con Descuento={c.Descuento} ≠ Importe={c.Importe}.");
            }

            // Sin impuestos en un renglón de anticipo aplicado.
            if (c.ImpuestosTrasladados.Count > 0 || c.ImpuestosRetenidos.Count > 0)
            {
                // Any transferred or withheld tax on the line counts, and the message reports both
                // counts, for example "1 traslado(s) / 0 retención(es)".
                problemas.Add(
                    $"Concepto[{i}] ObjetoImp 01 (anticipo total) no admite impuestos pero trae " +
                    $"{c.ImpuestosTrasladados.Count} traslado(s) / {c.ImpuestosRetenidos.Count} retención(es).");
            }
        }

        if (problemas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Problems are joined with " | " in the message, and the full list is also placed in the
        // context under "fallas".
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "Renglón(es) de anticipo con cobertura total inconsistentes: " + string.Join(" | ", problemas),
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto",
            datos: new Dictionary<string, object?> { ["fallas"] = problemas });
    }
}
