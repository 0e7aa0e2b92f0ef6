/*
 * Checks a credit note with TipoRelacion 01 by indexing the context's origin invoices by timbrado
 * UUID. Every related UUID must map to one of them with TipoDeComprobante exactly I. It returns at
 * the first UUID that is missing or of another type, so a note with several bad links reports only
 * the first. Validar relies on AplicaA having confirmed a non-null Documento and a non-empty
 * CfdiRelacionados.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// Cuando TipoRelacion=01 (Nota de crédito), cada UUID en CfdiRelacionados debe corresponder
/// a una factura origen existente (de la BD de Facturas) y de TipoDeComprobante=I.
/// </summary>
public sealed class ReglaCfdiRelacionadosOrigenTipoI : IReglaSat
{
    public string Codigo => "CFDI40-D-REL-003";
    public string Descripcion => "TipoRelacion=01 exige UUIDs origen existentes y tipo I.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal) &&
           (ctx.Documento.CfdiRelacionados?.Count ?? 0) > 0 &&
           string.Equals(ctx.Documento.TipoRelacion, "01", StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;
        // Invoices with a null or empty UuidTimbrado cannot be matched and are skipped. Lookup is
        // case-insensitive, and UUIDs that are duplicates apart from letter case make ToDictionary
        // throw.
        var origen = (ctx.FacturasOrigen ?? Array.Empty<FacturaDto>())
            .Where(f => !string.IsNullOrEmpty(f.UuidTimbrado))
            .ToDictionary(f => f.UuidTimbrado!, StringComparer.OrdinalIgnoreCase);

        foreach (var uuidRel in nc.CfdiRelacionados)
        {
            // A UUID absent from FacturasOrigen fails with the relation key in the data, and so
            // does every UUID when that list is null.
            if (!origen.TryGetValue(uuidRel.Uuid, out var f))
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"UUID origen '{uuidRel.Uuid}' no se encontro en la BD de Facturas. " +
                             "TipoRelacion=01 exige factura origen tipo I existente.",
                    datos: new Dictionary<string, object?>
                    {
                        ["uuid"]         = uuidRel.Uuid,
                        ["tipoRelacion"] = "01"
                    });
            }

            // The check is ordinal, so an origin with "i" or a null type fails, and its type is
            // echoed in the message.
            if (!string.Equals(f.TipoDeComprobante, "I", StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"UUID origen '{uuidRel.Uuid}' es tipo '{f.TipoDeComprobante}'; " +
                             "TipoRelacion=01 exige tipo I (Ingreso).",
                    datos: new Dictionary<string, object?>
                    {
                        ["uuid"]       = uuidRel.Uuid,
                        ["tipoOrigen"] = f.TipoDeComprobante
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
