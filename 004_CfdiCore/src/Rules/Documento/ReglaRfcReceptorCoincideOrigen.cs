/*
 * Requires every origin invoice in the context to have the same receptor RFC as the credit note,
 * compared case-insensitively. It walks all of FacturasOrigen rather than matching entries to the
 * note's related UUIDs, and it stops at the first mismatch. A null or empty list passes.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// El RFC del receptor en la NC debe coincidir con el RFC del receptor de la factura
/// origen. Si difieren, el SAT puede impugnar la deducibilidad bajo CFF 29-VI.
/// </summary>
public sealed class ReglaRfcReceptorCoincideOrigen : IReglaSat
{
    public string Codigo => "CFDI40-D-RFC-001";
    public string Descripcion => "RFC receptor NC debe coincidir con RFC receptor de la factura origen.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Documento &&
           ctx.Documento is not null &&
           string.Equals(ctx.Documento.TipoDeComprobante, "E", StringComparison.Ordinal) &&
           (ctx.Documento.CfdiRelacionados?.Count ?? 0) > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var nc = ctx.Documento!;
        // Receptor is dereferenced without a null check, so the note must carry one.
        var rfcNC = nc.Receptor.Rfc;

        foreach (var origen in (ctx.FacturasOrigen ?? Array.Empty<FacturaDto>()))
        {
            // The comparison ignores case, so RFCs that differ only in letter case match, and two
            // null RFCs also count as equal under string.Equals.
            if (!string.Equals(origen.Receptor.Rfc, rfcNC, StringComparison.OrdinalIgnoreCase))
            {
                // An invoice without a UUID is labelled "(sin UUID)" in both the message and the
                // data.
                return ResultadoRegla.Falla(
                    codigoRegla: Codigo,
                    severidad: SeveridadPorDefecto,
                    mensaje: $"RFC receptor NC '{rfcNC}' no coincide con RFC receptor de factura origen " +
                             $"'{origen.Receptor.Rfc}' (UUID {origen.UuidTimbrado ?? "(sin UUID)"}). " +
                             "CFF 29-VI puede impugnar deducibilidad.",
                    datos: new Dictionary<string, object?>
                    {
                        ["rfcNC"]     = rfcNC,
                        ["rfcOrigen"] = origen.Receptor.Rfc,
                       ["uuidOrigen"] = origen.UuidTimbrado ?? "(sin UUID)"
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
