/*
 * Validates every Concepto.Descripcion by its length after trimming. The length must be at least 1
 * and at most 1000. Each offending concept adds a message fragment and a detail dictionary. All of
 * them are reported together in one failure, or the rule returns Ok when none fail.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cada Concepto.Descripcion debe tener length post-trim &gt;= 1 (rechaza
/// vacías y solo whitespace) y &lt;= 1000 (límite SAT). Strings vacías
/// engañan al grid + PAC sin fallar localmente; mejor rechazar a la
/// entrada.
///
/// Stage Precheck.
/// </summary>
public sealed class ReglaConceptoDescripcionLength : IReglaSat
{
    private const int LongitudMinima = 1;
    private const int LongitudMaxima = 1000;

    public string Codigo => "CFDI40-F-DESC-001";
    public string Descripcion => "Concepto.Descripcion debe tener length post-trim entre 1 y 1000.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object?>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var concepto = factura.Conceptos[i];
            // A null description becomes empty. Trimming strips leading and trailing whitespace,
            // so "   " measures 0. Length counts UTF-16 code units, not visible characters.
            var longitud = (concepto.Descripcion ?? string.Empty).Trim().Length;
            string? motivo = null;
            // For example, a length of 0 is "empty", 1000 passes, and 1001 exceeds the limit. The
            // two cases are exclusive.
            if (longitud < LongitudMinima)
                motivo = "vacía o solo whitespace";
            else if (longitud > LongitudMaxima)
                motivo = $"length {longitud} excede {LongitudMaxima}";

            if (motivo is not null)
            {
                fallas.Add($"Concepto[{i}]: Descripcion {motivo}.");
                // The detail keeps the original untrimmed text. The "vacia" flag tells an empty
                // description apart from an overlong one.
                detalle.Add(new Dictionary<string, object?>
                {
                    ["indice"] = i,
                    ["descripcion"] = concepto.Descripcion ?? string.Empty,
                    ["longitudPostTrim"] = longitud,
                    ["vacia"] = longitud < LongitudMinima,
                });
            }
        }

        // Every concept is examined before this check, so a failure lists all offenders rather
        // than only the first.
        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} concepto(s) con Descripcion inválida: {string.Join(" | ", fallas)}",
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@Descripcion",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
            });
    }
}
