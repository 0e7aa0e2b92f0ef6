using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.AplicacionAnticipo;

/// <summary>
/// CFDI40-F-APA-001 · Método B · Apéndice 6.
/// <para>
/// La factura que aplica un anticipo debe relacionar el CFDI del anticipo con
/// <c>TipoRelacion="07"</c> en el nodo <c>CfdiRelacionados</c>.
/// </para>
/// <para>
/// Se dispara cuando hay al menos un concepto con la leyenda de remanente. Falla Fatal si la
/// factura no trae ningún <c>UuidRelacionadoDto.TipoRelacion == "07"</c> (ni por entidad ni por
/// el escalar <c>FacturaDto.TipoRelacion</c>).
/// </para>
/// </summary>
public sealed class ReglaAplicacionAnticipoRelacionRequerida : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-F-APA-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Factura que aplica un anticipo (remanente) debe traer CfdiRelacionados TipoRelacion '07' con UUID.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => AplicacionAnticipo.Es(ctx);

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // AplicaA has already guaranteed an Ingreso with a Factura that has at least one remanente
        // concept.
        FacturaDto f = ctx.Factura!;
        IReadOnlyList<UuidRelacionadoDto> relacionados = f.CfdiRelacionados;

        // One qualifying relation is enough. It needs a non-blank UUID and an effective type of
        // "07", where the entry's own TipoRelacion wins over the invoice-level scalar. For
        // example, an entry with no type on an invoice whose scalar is "07" passes.
        bool cumple = relacionados is not null &&
                      relacionados.Count > 0 &&
                      relacionados.Any(r =>
                          !string.IsNullOrWhiteSpace(r.Uuid) &&
                          string.Equals(AplicacionAnticipo.TipoRelacionEfectivo(r, f.TipoRelacion), "07", StringComparison.Ordinal));

        if (cumple)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The failure points at the CfdiRelacionados node rather than at a single entry, because
        // it means no entry qualified.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "La factura aplica un anticipo (renglón con leyenda de remanente) pero no relaciona el CFDI " +
            "de anticipo con TipoRelacion '07'. El Apéndice 6 Método B exige la relación.",
            xpath: "/cfdi:Comprobante/cfdi:CfdiRelacionados",
            datos: new Dictionary<string, object?> { ["tipoRelacionEsperado"] = "07" });
    }
}
