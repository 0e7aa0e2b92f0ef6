/*
 * Rejects transferred taxes on a factura's concepts that use TipoFactor "Tasa" with a zero rate
 * unless the tax key is "002". Each offending transfer adds a readable line with its concept index
 * and key. All lines are joined with "; " into one Fatal message and also returned as a list under
 * datos.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaTasaCeroSoloIva : IReglaSat
{
    private static readonly decimal Cero = 0m;
    /// <summary>
    /// A rate counts as zero when it is within 0.0000001 of 0, so 0.00000005 is treated as zero
    /// while 0.000001 is not.
    /// </summary>
    private static readonly decimal Tolerancia = 0.0000001m;

    public string Codigo => "CFDI40-F-IMP-014";

    public string Descripcion => "TipoFactor=Tasa con TasaOCuota=0 sólo para IVA, no IEPS.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura)
        {
            return false;
        }

        // Only concept-level transfers are inspected; withholdings and header transfers never
        // reach this check.
        return ctx.Factura is not null
            && ctx.Factura.Conceptos.Any(c => c.ImpuestosTrasladados.Count > 0);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            foreach (var t in factura.Conceptos[i].ImpuestosTrasladados)
            {
                var esTasa = string.Equals(t.TipoFactor, "Tasa", StringComparison.Ordinal);
                // A null TasaOCuota is never treated as zero, so a Tasa line with no rate passes
                // this rule.
                var tasaEsCero = t.TasaOCuota.HasValue
                    && Math.Abs(t.TasaOCuota.Value - Cero) <= Tolerancia;
                // Only the exact ordinal key "002" is exempt; any other key, including padded or
                // differently formatted ones, is reported when its Tasa is zero.
                var esIva = string.Equals(t.Clave, "002", StringComparison.Ordinal);

                if (esTasa && tasaEsCero && !esIva)
                {
                    fallas.Add(
                        $"Conceptos[{i}] Traslado Clave={t.Clave} TipoFactor=Tasa TasaOCuota=0 " +
                        $"sólo es válido para IVA (002).");
                }
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: string.Join("; ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
