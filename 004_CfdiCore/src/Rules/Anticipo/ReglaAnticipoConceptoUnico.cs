/*
 * Requires exactly one concept on an anticipo CFDI, reporting the actual count when it differs.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Anticipo;

/// <summary>
/// An anticipo CFDI carries exactly one concept — the advance itself
/// (SAT Apendice 6).
/// </summary>
public sealed class ReglaAnticipoConceptoUnico : IReglaSat
{
    public string Codigo => "CFDI40-ANT-001";
    public string Descripcion => "El CFDI de anticipo debe tener exactamente un concepto.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaAnticipo.Es(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var total = ctx.Factura.Conceptos.Count;
        // Both zero and more than one fail; with three concepts the message ends "tiene 3".
        if (total != 1)
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"El CFDI de anticipo debe tener 1 concepto; tiene {total}.");

        return ResultadoRegla.Ok(Codigo);
    }
}
