/*
 * Rejects a foreign-trade invoice when any of its concepts carries an AcuentaTerceros block, and
 * reports only the first offending concept as a fatal failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-111 — Los conceptos de una factura con complemento ComercioExterior no llevan
/// el bloque <c>ACuentaTerceros</c>.
/// </summary>
public sealed class ReglaCceSinACuentaTerceros : IReglaSat
{
    public string Codigo => "CFDI40-CCE-111";
    public string Descripcion => "Conceptos de una Factura con CCE no pueden usar A Cuenta de Terceros.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var conceptos = ctx.Factura!.Conceptos;
        for (var i = 0; i < conceptos.Count; i++)
        {
            // The scan stops at the first concept whose block is non-null, so later offenders are
            // not reported. The position in the message and in the data dictionary is one-based,
            // so index 0 is reported as concepto 1.
            if (conceptos[i].AcuentaTerceros is not null)
            {
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"El concepto {i + 1} usa A Cuenta de Terceros, no permitido con complemento CCE.", null,
                    new Dictionary<string, object> { ["concepto"] = i + 1 });
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
