/*
 * Requires the ComercioExterior complement whenever a Factura declares Exportacion "02". AplicaA
 * selects those invoices, and Validar only checks whether the node is present.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-104: Si <c>Exportacion == "02"</c>, el complemento ComercioExterior es obligatorio.
/// </summary>
[ReglaSat("CFDI40-CCE-104")]
public sealed class ReglaExportacion02RequiereCce : IReglaSat
{
    public string Codigo => "CFDI40-CCE-104";
    public string Descripcion => "Exportacion '02' exige complemento ComercioExterior.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The null-conditional makes AplicaA false when Factura is null, so a true result guarantees
    /// Validar has a Factura to read.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ctx.Tipo == TipoComprobante.Factura && ctx.Factura?.Exportacion == "02";

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The failure carries no datos, since the missing node is the whole finding.
        if (ctx.Factura.ComercioExterior is not null) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            "Exportacion '02' requiere el complemento ComercioExterior y no está presente.");
    }
}
