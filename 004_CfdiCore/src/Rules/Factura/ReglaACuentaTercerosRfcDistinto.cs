/*
 * Rejects a Factura in which any concept's third-party RFC equals the issuer's or the receiver's
 * RFC, compared without regard to case. The issuer and receiver RFCs are read once before the
 * loop, with null turned into an empty string. The first matching concept produces a fatal failure
 * whose data holds all three RFCs; if none matches the result is Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Comunes;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-ACT-001: RFC a cuenta de terceros debe ser distinto del emisor y del receptor.
/// </summary>
public sealed class ReglaACuentaTercerosRfcDistinto : IReglaSat
{
    public string Codigo => "CFDI40-F-ACT-001";
    public string Descripcion => "RfcACuentaTerceros debe ser distinto del RFC emisor y del RFC receptor.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is not null
           && ctx.Factura.Conceptos.Any(c => c.AcuentaTerceros is not null);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        // Emisor and Receptor are dereferenced directly, so both must be non-null when the rule
        // runs.
        var rfcEmisor = f.Emisor.Rfc ?? string.Empty;
        var rfcReceptor = f.Receptor.Rfc ?? string.Empty;

        foreach (var c in f.Conceptos)
        {
            var a = c.AcuentaTerceros;
            if (a is null) continue;

            var rfcTercero = a.Rfc ?? string.Empty;
            // Example: issuer "AAA010101AAA" and third party "aaa010101aaa" are equal under
            // OrdinalIgnoreCase, so the concept fails.
            if (string.Equals(rfcTercero, rfcEmisor, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rfcTercero, rfcReceptor, StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"RfcACuentaTerceros='{rfcTercero}' coincide con el RFC del emisor o del receptor; debe ser un tercero distinto.",
                    xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:ACuentaTerceros/@RfcACuentaTerceros",
                    datos: new Dictionary<string, object?>
                    {
                        ["rfcACuentaTerceros"] = rfcTercero,
                        ["rfcEmisor"] = rfcEmisor,
                        ["rfcReceptor"] = rfcReceptor
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
