/*
 * Fails on the first concepto whose ObjetoImp is exactly "02" and that carries neither a
 * transferred nor a withheld tax. Conceptos with any other ObjetoImp are not checked.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE109: todo concepto con ObjetoImp="02" debe traer al menos un impuesto
/// (traslado o retenido). Codigo: CFDI40-CCE-109.
/// </summary>
public sealed class ReglaObjetoImp02ConImpuestos : IReglaSat
{
    public string Codigo => "CFDI40-CCE-109";

    public string Descripcion => "Todo concepto con ObjetoImp '02' debe traer al menos un impuesto.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var conceptos = ctx.Factura.Conceptos;
        // An index loop lets the failure report the concepto's position, 1-based: the third
        // concepto is reported as 3.
        for (int i = 0; i < conceptos.Count; i++)
        {
            var c = conceptos[i];
            // One tax of either kind is enough, and the comparison with "02" is exact and
            // case-sensitive.
            if (c.ObjetoImp == "02" && (c.ImpuestosTrasladados.Count + c.ImpuestosRetenidos.Count) == 0)
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"El concepto {i + 1} tiene ObjetoImp '02' pero no trae ningún impuesto.",
                    datos: new Dictionary<string, object?> { ["concepto"] = i + 1 });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
