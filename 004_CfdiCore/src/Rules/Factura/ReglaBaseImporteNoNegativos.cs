/*
 * For Factura documents that have at least one transferred tax on a concept, checks each transfer.
 * Base must exceed zero when TipoFactor is "Tasa" or "Cuota", and Importe must not be negative for
 * any factor type. Validar does not stop at the first problem. It collects every message, each
 * labelled with the concept's zero-based index, and returns a single failure that joins them with
 * "; " and also passes the list in its data.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-013: en los traslados de cada concepto, Base debe ser mayor que cero
/// cuando TipoFactor es Tasa o Cuota, e Importe no debe ser negativo.
/// </summary>
public sealed class ReglaBaseImporteNoNegativos : IReglaSat
{
    // Tipos de factor para los que se exige Base > 0.
    private static readonly HashSet<string> TipoFactorConBase =
        new(StringComparer.Ordinal) { "Tasa", "Cuota" };

    public string Codigo => "CFDI40-F-IMP-013";
    public string Descripcion => "Traslado de concepto: Base > 0 (Tasa/Cuota) e Importe ≥ 0.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is not null
           && ctx.Factura.Conceptos.Any(c => c.ImpuestosTrasladados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var fallas = new List<string>();

        for (int i = 0; i < f.Conceptos.Count; i++)
        {
            var c = f.Conceptos[i];
            foreach (var t in c.ImpuestosTrasladados)
            {
                // The factor match is ordinal and case-sensitive, so "tasa" or "Exento" skips the
                // Base check. A single transfer can add two messages, one for Base and one for
                // Importe.
                if (TipoFactorConBase.Contains(t.TipoFactor) && t.Base <= 0m)
                {
                    fallas.Add($"Conceptos[{i}] Traslado Clave={t.Clave} TipoFactor={t.TipoFactor} Base={t.Base} debe ser mayor que cero.");
                }
                if (t.Importe < 0m)
                {
                    fallas.Add($"Conceptos[{i}] Traslado Clave={t.Clave} Importe={t.Importe} (negativo).");
                }
            }
        }

        // With no messages the rule passes, even when some concepts have no transfers at all.
        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            string.Join("; ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
