/*
 * Checks that the single anticipo concept is marked ObjetoImp "02" and carries an IVA transfer,
 * returning at the first failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Anticipo;

/// <summary>
/// The anticipo concept takes <c>ObjetoImp</c> "02" and must carry an IVA transfer
/// (002).
/// </summary>
public sealed class ReglaAnticipoObjetoImpYTraslado : IReglaSat
{
    public string Codigo => "CFDI40-ANT-003";
    public string Descripcion => "Concepto de anticipo: ObjetoImp \"02\" con Traslado IVA (002) por concepto.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Limiting to one concept keeps the [0] index below safe; other counts are left to
    /// CFDI40-ANT-001.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => AplicaAnticipo.Es(ctx) && ctx.Factura.Conceptos.Count == 1;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var concepto = ctx.Factura.Conceptos[0];

        if (!string.Equals(concepto.ObjetoImp, "02", StringComparison.Ordinal))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"ObjetoImp del anticipo debe ser \"02\"; es \"{concepto.ObjetoImp}\".");

        // One transfer with Clave "002" is enough; other transfers may sit alongside it, and an
        // empty list fails.
        if (!concepto.ImpuestosTrasladados.Any(t => t.Clave == "002"))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                "El concepto de anticipo con ObjetoImp \"02\" debe llevar un Traslado de IVA (002).");

        return ResultadoRegla.Ok(Codigo);
    }
}
