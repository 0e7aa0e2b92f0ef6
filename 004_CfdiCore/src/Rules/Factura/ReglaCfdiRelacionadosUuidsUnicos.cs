/*
 * Pairs each related UUID with its position, uppercases it, and groups by the uppercased value.
 * Any group with more than one member is kept as a duplicate. Each duplicate is reported once,
 * with all of its positions, in both the message and datos. If no group repeats, the rule returns
 * Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// La regla 1.20 (008) del SAT exige que los UUIDs de
/// <c>CfdiRelacionados</c> sean distintos entre sí. Comparación
/// case-insensitive: el SAT almacena UUIDs en hex minúscula pero acepta
/// mayúsculas en el XML y los normaliza al validar.
/// SAT CFDI 4.0 y CFDI 3.3.
/// </summary>
public sealed class ReglaCfdiRelacionadosUuidsUnicos : IReglaSat
{
    public string Codigo => "CFDI40-F-CFR-003";
    public string Descripcion => "Los UUIDs de CfdiRelacionados deben ser únicos (case-insensitive).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// At least two entries are needed, since a single UUID cannot repeat.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
            && ctx.Factura is not null
            && ctx.Factura.CfdiRelacionados is { Count: > 1 };

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var relacionados = ctx.Factura!.CfdiRelacionados!;
        // For example, "abc…" at position 0 and "ABC…" at position 2 share the key "ABC…" and
        // yield positions [0,2]. Null and empty UUIDs both become "", so two missing UUIDs count
        // as duplicates of each other.
        var duplicados = relacionados
            .Select((r, i) => (Uuid: (r.Uuid ?? string.Empty).ToUpperInvariant(), Posicion: i))
            .GroupBy(x => x.Uuid)
            .Where(g => g.Count() > 1)
            .ToList();

        if (duplicados.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        // The UUID reported is the uppercased key, not the text as written in the XML.
        var detalles = duplicados
            .Select(g => new Dictionary<string, object?>
            {
                ["uuid"] = g.Key,
                ["posiciones"] = g.Select(x => x.Posicion).ToArray(),
            })
            .ToList();

        // Positions appear in input order because GroupBy keeps the source order within each
        // group.
        var lineasMensaje = string.Join(
            " | ",
            duplicados.Select(g => $"UUID '{g.Key}' aparece en posiciones [{string.Join(",", g.Select(x => x.Posicion))}]"));

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"CfdiRelacionados contiene {duplicados.Count} UUID(s) duplicado(s): {lineasMensaje}",
            xpath: "/cfdi:Comprobante/cfdi:CfdiRelacionados/cfdi:CfdiRelacionado/@UUID",
            datos: new Dictionary<string, object?>
            {
                ["uuidsDuplicados"] = detalles,
                ["totalRelacionados"] = relacionados.Count,
            });
    }
}
