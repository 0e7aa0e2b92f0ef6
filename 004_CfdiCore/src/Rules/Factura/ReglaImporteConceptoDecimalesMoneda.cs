/*
 * Warns when a concept's Importe carries more decimal places than the invoice currency allows,
 * taking the limit from the injected currency catalog. The limit is looked up once per invoice.
 * Every concept's amount is then measured with DecimalScale.ScaleSignificativo and compared to it.
 * Offenders are collected both as message text and as detail dictionaries, so one Advertencia
 * result covers all of them.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-DEC-001: el Importe de un concepto no debe tener más decimales de los que
/// permite su moneda (c_Moneda.Decimales). Severidad Advertencia.
/// </summary>
public sealed class ReglaImporteConceptoDecimalesMoneda : IReglaSat
{
    /// <summary>
    /// Source of the per-currency decimal limit; the constructor rejects null, so Validar can call
    /// it without a check.
    /// </summary>
    private readonly ICatalogoMoneda _catalogoMoneda;

    public ReglaImporteConceptoDecimalesMoneda(ICatalogoMoneda catalogoMoneda)
    {
        ArgumentNullException.ThrowIfNull(catalogoMoneda);
        _catalogoMoneda = catalogoMoneda;
    }

    public string Codigo => "CFDI40-F-IMP-DEC-001";
    public string Descripcion => "Concepto.Importe debe respetar c_Moneda.Decimales (Advertencia).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Advertencia;

    /// <summary>
    /// A blank Moneda skips the rule, which lets Validar pass f.Moneda to the catalog without its
    /// own null or blank check.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Conceptos.Count > 0
        && !string.IsNullOrWhiteSpace(ctx.Factura.Moneda);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var decimalesMoneda = _catalogoMoneda.Decimales(f.Moneda);
        if (decimalesMoneda is null)
        {
            // Moneda no catalogada: aquí no tiene sentido bombardear con N mensajes de Advertencia.
            return ResultadoRegla.Ok(Codigo);
        }

        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object?>>();

        for (var i = 0; i < f.Conceptos.Count; i++)
        {
            var c = f.Conceptos[i];
            var decs = DecimalScale.ScaleSignificativo(c.Importe);
            // Only a count strictly above the limit fails: with a limit of 2, a count of 2 passes
            // and a count of 3 is reported.
            if (decs > decimalesMoneda.Value)
            {
                fallas.Add(
                    $"Concepto[{i}] '{c.Descripcion}': Importe={c.Importe} tiene {decs} decimales " +
                    $"(moneda {f.Moneda} permite ≤ {decimalesMoneda.Value}).");
                detalle.Add(new Dictionary<string, object?>
                {
                    ["indice"] = i,
                    ["descripcion"] = c.Descripcion,
                    ["importe"] = c.Importe,
                    ["decimales"] = decs,
                    ["maxDecimales"] = decimalesMoneda.Value,
                });
            }
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        // Both the message and the data carry the currency code and its limit, so a reader can see
        // which bound applied without repeating the catalog lookup.
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con Importe que excede los {decimalesMoneda.Value} decimales de {f.Moneda}: "
                + string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@Importe",
            new Dictionary<string, object?>
            {
                ["moneda"] = f.Moneda,
                ["maxDecimales"] = decimalesMoneda.Value,
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
            });
    }
}
