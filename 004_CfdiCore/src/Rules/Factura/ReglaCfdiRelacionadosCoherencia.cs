using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Coherencia entre <c>CfdiRelacionados</c> y <c>TipoRelacion</c>: o ambos
/// están poblados (cuando aplica la relación) o ambos están vacíos (cuando
/// el comprobante no relaciona a ningún UUID).
/// SAT CFDI 4.0 y CFDI 3.3, Comprobante: "Cuando se incluye el nodo de
/// CfdiRelacionados, el atributo TipoRelacion es obligatorio".
/// </summary>
public sealed class ReglaCfdiRelacionadosCoherencia : IReglaSat
{
    public string Codigo => "CFDI40-F-CFR-004";
    public string Descripcion => "CfdiRelacionados y TipoRelacion deben estar ambos poblados o ambos vacíos.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // A null list counts the same as an empty one.
        var conteoRelacionados = factura.CfdiRelacionados?.Count ?? 0;
        var tieneRelacionados = conteoRelacionados > 0;
        // A TipoRelacion holding only whitespace counts as absent.
        var tieneTipoRelacion = !string.IsNullOrWhiteSpace(factura.TipoRelacion);

        // Passes when both are present or both absent; only a mismatch fails. This rule does not
        // check that the TipoRelacion value is in the catalog.
        if (tieneRelacionados == tieneTipoRelacion)
            return ResultadoRegla.Ok(Codigo);

        // Only one side is populated when this point is reached, so the message names the empty
        // one.
        var mensaje = tieneRelacionados
            ? $"Hay {conteoRelacionados} CfdiRelacionado(s) pero TipoRelacion está vacío."
            : $"TipoRelacion='{factura.TipoRelacion}' pero CfdiRelacionados está vacío.";

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje,
            xpath: "/cfdi:Comprobante/cfdi:CfdiRelacionados/@TipoRelacion",
            datos: new Dictionary<string, object?>
            {
                ["tieneRelacionados"] = tieneRelacionados,
                ["tieneTipoRelacion"] = tieneTipoRelacion,
                ["conteoRelacionados"] = conteoRelacionados,
            });
    }
}
