using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// El campo Nombre del Emisor y del Receptor tienen longitud máxima de 300
/// chars en el XSD oficial del SAT (tipo t_Nombre). Si llega un string mayor,
/// el PAC lo rechaza sin punto de control previo.
///
/// Esta regla valida pre-firma comparando el largo colapsado (después de
/// recortar y colapsar whitespace) contra 300.
///
/// Código registrado: CFDI40-F-NOM-002.
/// </summary>
public sealed partial class ReglaLongitudNombreEmisorReceptor : IReglaSat
{
    private const int MaxLengthXsd = 300;

    /// <summary>
    /// Any run of whitespace, including tabs and newlines, collapses to one space before the length
    /// is measured.
    /// </summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex RunsDeWhitespace();

    public string Codigo => "CFDI40-F-NOM-002";

    public string Descripcion =>
        "Emisor.Nombre y Receptor.Nombre no deben exceder los 300 chars del XSD t_Nombre.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var datosFallas = new List<Dictionary<string, object?>>();

        // Both names are always evaluated before reporting, so a single result lists every
        // overflow. The XPath then joins both attributes with '|'.
        Evaluar("Emisor", factura.Emisor.Nombre, fallas, datosFallas);
        Evaluar("Receptor", factura.Receptor.Nombre, fallas, datosFallas);

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Hay {fallas.Count} nombre(s) que excede(n) {MaxLengthXsd} chars (XSD t_Nombre): " +
            string.Join(" | ", fallas),
            "/cfdi:Comprobante/cfdi:Emisor/@Nombre|/cfdi:Comprobante/cfdi:Receptor/@Nombre",
            new Dictionary<string, object?>
            {
                ["maxLengthXsd"] = MaxLengthXsd,
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = datosFallas,
            });
    }

    /// <summary>
    /// Null or empty names are skipped, since absence is not this rule's concern. Each failing role
    /// appends one message and one data entry, which keeps both lists aligned in order and count.
    /// </summary>
    private static void Evaluar(string rol, string? nombre, List<string> fallas, List<Dictionary<string, object?>> datosFallas)
    {
        if (string.IsNullOrEmpty(nombre)) return;

        // Length is measured after trimming and collapsing. Example: a 305-char name with 6 extra
        // spaces collapses to 299 and passes.
        var colapsado = ColapsarWhitespace(nombre);
        if (colapsado.Length <= MaxLengthXsd) return;

        // The raw length is kept in the data beside the collapsed length so the difference is
        // visible.
        fallas.Add($"{rol}.Nombre tiene {colapsado.Length} chars post-collapse (máx {MaxLengthXsd}).");

        datosFallas.Add(new Dictionary<string, object?>
        {
            ["rol"] = rol,
            ["lengthRaw"] = nombre.Length,
            ["lengthCollapsed"] = colapsado.Length,
            ["maxLengthXsd"] = MaxLengthXsd,
        });
    }

    private static string ColapsarWhitespace(string s) =>
        RunsDeWhitespace().Replace(s.Trim(), " ");
}
