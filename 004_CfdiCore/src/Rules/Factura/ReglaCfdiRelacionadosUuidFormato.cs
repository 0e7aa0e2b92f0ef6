/*
 * Checks each related UUID against a hexadecimal 8-4-4-4-12 pattern whose regex is produced at
 * build time by GeneratedRegex. Every invalid UUID is gathered, with its index, into one failure.
 * If all of them match, the rule returns Ok.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Valida que <c>CfdiRelacionados[i].Uuid</c> tenga formato GUID
/// 8-4-4-4-12 hexadecimal. El SAT lo valida sobre el XML, pero un UUID
/// mal formado obliga a un round-trip al PAC; mejor rechazar a la
/// entrada.
/// SAT CFDI 4.0 y CFDI 3.3.
/// </summary>
public sealed partial class ReglaCfdiRelacionadosUuidFormato : IReglaSat
{
    public string Codigo => "CFDI40-F-CRE-002";
    public string Descripcion => "Cada UUID en CfdiRelacionados debe tener formato GUID 8-4-4-4-12 hexadecimal.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The pattern is anchored at both ends and accepts either case. Braces, surrounding spaces, or
    /// a 32-digit form without dashes do not match.
    /// </summary>
    [GeneratedRegex("^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$")]
    private static partial Regex RegexUuid();

    /// <summary>
    /// The rule runs only when at least one related CFDI exists, which is what the null-forgiving
    /// access inside Validar relies on.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Factura
            && ctx.Factura is not null
            && ctx.Factura.CfdiRelacionados is { Count: > 0 };

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var regex = RegexUuid();

        for (var i = 0; i < factura.CfdiRelacionados!.Count; i++)
        {
            // A null UUID becomes an empty string, fails the pattern, and shows up as '' in the
            // message.
            var uuid = factura.CfdiRelacionados[i].Uuid ?? string.Empty;
            if (!regex.IsMatch(uuid))
                fallas.Add($"[#{i}] UUID inválido: '{uuid}'");
        }

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        // Here datos carries the message strings themselves, not per-item dictionaries.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"CfdiRelacionados contiene {fallas.Count} UUID(s) con formato inválido (esperado GUID 8-4-4-4-12). {string.Join(" | ", fallas)}",
            xpath: null,
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas,
            });
    }
}
