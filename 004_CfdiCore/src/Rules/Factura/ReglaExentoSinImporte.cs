/*
 * Flags every transferred tax marked exempt whose amount is not zero, walking each concept's
 * traslados and collecting one message per offending entry. AplicaA already requires at least one
 * "Exento" traslado, so Validar runs only when there is something to inspect. On failure the
 * messages are joined with "; " and the same list is returned under "fallas".
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-012: cuando TipoFactor="Exento" en un Traslado, el Importe DEBE ser 0 o estar ausente.
/// Esta regla solo revisa el Importe.
/// </summary>
public sealed class ReglaExentoSinImporte : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-012";
    public string Descripcion => "Traslado con TipoFactor=Exento no debe tener Importe distinto de 0.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The TipoFactor match is ordinal and case-sensitive, so only the exact text "Exento" selects
    /// a traslado, both here and in Validar.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Conceptos.Any(c =>
            c.ImpuestosTrasladados.Any(t => string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal)));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var fallas = new List<string>();

        for (var ci = 0; ci < f.Conceptos.Count; ci++)
        {
            var c = f.Conceptos[ci];
            foreach (var t in c.ImpuestosTrasladados)
            {
                if (!string.Equals(t.TipoFactor, "Exento", StringComparison.Ordinal)) continue;
                // Any nonzero amount fails, negative ones included, while 0 and 0.00 compare equal
                // as decimals.
                if (t.Importe != 0m)
                {
                    fallas.Add(
                        $"Conceptos[{ci}] Traslado Clave={t.Clave} TipoFactor=Exento tiene Importe={t.Importe} " +
                        $"(debe estar ausente / ser 0).");
                }
            }
        }

        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                string.Join("; ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
