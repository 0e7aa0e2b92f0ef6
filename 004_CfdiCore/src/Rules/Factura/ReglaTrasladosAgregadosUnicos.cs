/*
 * Detects repeated (Clave, TipoFactor, TasaOCuota) combinations among the comprobante-level
 * transferred taxes and reports the first one found as a fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-017 — los traslados agregados a nivel Comprobante
/// (Impuestos.Trasladados) deben ser únicos por la combinación
/// (Clave, TipoFactor, TasaOCuota). Si aparece la misma combinación dos veces,
/// el CFDI está mal formado y la PAC lo rechazaría.
/// </summary>
public sealed class ReglaTrasladosAgregadosUnicos : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-017";
    public string Descripcion =>
        "Comprobante.Impuestos.Trasladados único por (Clave, TipoFactor, TasaOCuota).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        ctx.Factura.Impuestos.Trasladados.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // GroupBy keeps groups in order of each key's first appearance, so FirstOrDefault picks
        // the earliest duplicated combination and any later duplicates go unreported in this
        // result. Keys compare by the tuple's default element equality, so the string parts must
        // match case-sensitively.
        var grupo = ctx.Factura!.Impuestos.Trasladados
            .GroupBy(t => (t.Clave, t.TipoFactor, t.TasaOCuota))
            .FirstOrDefault(g => g.Count() > 1);

        if (grupo is not null)
        {
            // Example: two lines keyed 002/Tasa/0.160000 give combinacionDuplicada
            // "002/Tasa/0.160000" and ocurrencias 2. A null TasaOCuota prints as an empty segment.
            var claveStr = $"{grupo.Key.Clave}/{grupo.Key.TipoFactor}/{grupo.Key.TasaOCuota}";
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Trasladado agregado duplicado para la combinación (Clave={grupo.Key.Clave}, " +
                $"TipoFactor={grupo.Key.TipoFactor}, TasaOCuota={grupo.Key.TasaOCuota}): " +
                $"aparece {grupo.Count()} veces. Debe consolidarse en un solo registro.",
                xpath: "/cfdi:Comprobante/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado",
                datos: new Dictionary<string, object?>
                {
                    ["combinacionDuplicada"] = claveStr,
                    ["ocurrencias"] = grupo.Count()
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
