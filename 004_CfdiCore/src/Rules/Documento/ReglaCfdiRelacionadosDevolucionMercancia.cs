/*
 * Checks a credit note (E) with TipoRelacion 03 by looking up each related UUID in two lookups
 * built from the context: the timbrado UUIDs of transfer documents and those of origin invoices. A
 * UUID found among the transfers passes outright. Otherwise it must match an origin invoice whose
 * TipoDeComprobante is exactly I. Validar assumes AplicaA returned true, because it dereferences
 * Documento and CfdiRelacionados without checks. The loop ends at the first offending UUID, so
 * each run reports only one failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// Cuando TipoRelacion=03 (Devolución), el UUID origen puede ser de factura tipo I o de un
/// Traslado (T). El Apéndice 5 trata ambos como válidos para esta relación. Si el UUID no se
/// encuentra en ninguna de las dos listas, la NC tiene un vínculo huérfano.
/// </summary>
public sealed class ReglaCfdiRelacionadosDevolucionMercancia : IReglaSat
{
    public string Codigo => "CFDI40-D-REL-004";
    public string Descripcion => "TipoRelacion=03 exige UUIDs origen tipo I o T (Apéndice 5).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// All five conditions must hold, and the comparisons are ordinal, so a lowercase "e" or a
    /// relation key without its leading zero does not activate the rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal) &&
           (ctx.Documento.CfdiRelacionados?.Count ?? 0) > 0 &&
           string.Equals(ctx.Documento.TipoRelacion, "03", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;

        // Origin invoices with a null or empty UUID are dropped. Keys compare case-insensitively,
        // so two invoices whose UUIDs differ only in letter case make ToDictionary throw.
        var origenIngreso = (ctx.FacturasOrigen ?? Array.Empty<FacturaDto>())
            .Where(f => !string.IsNullOrEmpty(f.UuidTimbrado))
            .ToDictionary(f => f.UuidTimbrado!, StringComparer.OrdinalIgnoreCase);

        // Only transfer UUIDs are needed here, so a set is enough, and duplicates collapse
        // silently.
        var origenTraslado = (ctx.TrasladosOrigen ?? Array.Empty<TrasladoDto>())
            .Where(t => !string.IsNullOrEmpty(t.UuidTimbrado))
            .Select(t => t.UuidTimbrado!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var uuidRel in nc.CfdiRelacionados)
        {
            // This check comes first, so a UUID present in both lists is accepted as a transfer
            // without looking at the invoice's type.
            if (origenTraslado.Contains(uuidRel.Uuid))
                continue;

            if (!origenIngreso.TryGetValue(uuidRel.Uuid, out var origen))
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"UUID origen '{uuidRel.Uuid}' no se encontro como factura tipo I ni como Traslado en BD. " +
                             "TipoRelacion=03 (Devolucion) exige origen tipo I o T.",
                    datos: new Dictionary<string, object?>
                    {
                        ["uuid"]         = uuidRel.Uuid,
                        ["tipoRelacion"] = "03"
                    });
            }

            // An invoice that is found but is not type I, for example an E, fails here even though
            // the message names T as an option, because transfers were already handled above.
            if (!string.Equals(origen.TipoDeComprobante, "I", StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"UUID origen '{uuidRel.Uuid}' es tipo '{origen.TipoDeComprobante}'. " +
                             "TipoRelacion=03 exige origen tipo I o T.",
                    datos: new Dictionary<string, object?>
                    {
                        ["uuid"]       = uuidRel.Uuid,
                        ["tipoOrigen"] = origen.TipoDeComprobante
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
