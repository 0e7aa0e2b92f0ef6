/*
 * Rejects a foreign-trade invoice when any concept declares a CuentaPredial. It fails fatally on
 * the first such concept and returns Ok otherwise, including when the concept list is empty.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-112 — Los conceptos de una factura con complemento ComercioExterior no llevan
/// el atributo <c>CuentaPredial</c>.
/// </summary>
public sealed class ReglaCceSinCuentaPredial : IReglaSat
{
    public string Codigo => "CFDI40-CCE-112";
    public string Descripcion => "Conceptos de una Factura con CCE no llevan CuentaPredial.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var conceptos = ctx.Factura!.Conceptos;
        for (var i = 0; i < conceptos.Count; i++)
        {
            // A null, empty or whitespace-only CuentaPredial counts as absent. The first concept
            // with real text stops the loop and is reported one-based, so index 2 appears as
            // concepto 3.
            if (!string.IsNullOrWhiteSpace(conceptos[i].CuentaPredial))
            {
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    $"El concepto {i + 1} lleva CuentaPredial, no permitido con complemento CCE.", null,
                    new Dictionary<string, object> { ["concepto"] = i + 1 });
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
