/*
 * Checks that each third-party RegimenFiscal on a Factura's concepts is in force in the catalog at
 * the document's Fecha. The catalog is injected and must not be null. EsVigente alone decides pass
 * or fail; Existe is asked only afterwards, to choose between the "exists but is not in force" and
 * the "does not exist" message. Validar returns the failure for the first failing concept and Ok
 * when none fail.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-ACT-002: RegimenFiscalACuentaTerceros debe existir en el catálogo c_RegimenFiscal.
/// </summary>
public sealed class ReglaACuentaTercerosRegimenCatalogo : IReglaSat
{
    private readonly ICatalogoRegimenFiscal _catalogo;

    public ReglaACuentaTercerosRegimenCatalogo(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-ACT-002";
    public string Descripcion => "RegimenFiscalACuentaTerceros debe existir en el catálogo c_RegimenFiscal.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
           && ctx.Factura is not null
           && ctx.Factura.Conceptos.Any(c => c.AcuentaTerceros is not null);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        foreach (var c in f.Conceptos)
        {
            var a = c.AcuentaTerceros;
            if (a is null) continue;

            // A null regime is turned into a string here so that both catalog calls, the message
            // and the failure data receive a non-null value.
            var regimen = a.RegimenFiscal ?? string.Empty;
            if (!_catalogo.EsVigente(regimen, f.Fecha))
            {
                // A code the catalog knows but that is not in force at Fecha gets the first
                // message; a code it does not know gets the second.
                var detalle = _catalogo.Existe(regimen)
                    ? $"RegimenFiscalACuentaTerceros '{regimen}' existe pero no está vigente al {f.Fecha:yyyy-MM-dd}."
                    : $"RegimenFiscalACuentaTerceros '{regimen}' no existe en el catálogo c_RegimenFiscal.";

                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    detalle,
                    xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:ACuentaTerceros/@RegimenFiscalACuentaTerceros",
                    datos: new Dictionary<string, object?>
                    {
                        ["regimenFiscalACuentaTerceros"] = regimen,
                        ["fecha"] = f.Fecha.ToString("yyyy-MM-dd")
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
