using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla que rechaza cualquier atributo del comprobante XML que contenga el
/// carácter pipe <c>|</c>, separador de la cadena original.
///
/// <para>
/// Es Fatal: la cadena original para el sello SAT resultaría inválida. Siempre
/// se debe reportar para que el sistema origen corrija antes de timbrar.
/// </para>
/// </summary>
public sealed class ReglaAtributosSinPipe : IReglaSat
{
    public string Codigo => "CFDI40-COM-PIPE-001";
    public string Descripcion => "Ningún atributo del comprobante puede contener el carácter '|' (separador de cadena original).";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule only inspects the raw XML. Contexts without it skip the check.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ctx.Xml is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        if (ctx.Xml is null) return ResultadoRegla.Ok(Codigo);
        var raiz = ctx.Xml.DocumentElement;
        if (raiz is null) return ResultadoRegla.Ok(Codigo);

        var fallas = new List<string>();
        // The root is inspected separately because GetElementsByTagName("*") returns descendants
        // only, not the element it is called on.
        InspeccionarAtributos(raiz, fallas);
        foreach (System.Xml.XmlNode? nodo in raiz.GetElementsByTagName("*"))
        {
            if (nodo is System.Xml.XmlElement elemento)
                InspeccionarAtributos(elemento, fallas);
        }

        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        // Every offending attribute is collected before reporting, rather than stopping at the
        // first.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "Se encontraron atributos con el carácter '|' (pipe) que rompe la cadena original. " +
            $"Total: {fallas.Count}. Detalle: {string.Join(" | ", fallas)}",
            xpath: null,
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas,
            });
    }

    private static void InspeccionarAtributos(System.Xml.XmlElement elemento, List<string> fallas)
    {
        if (elemento.Attributes is null) return;
        foreach (System.Xml.XmlAttribute attr in elemento.Attributes)
        {
            var valor = attr.Value;
            if (valor is not null && valor.Contains('|'))
                fallas.Add($"<{elemento.Name}> @{attr.Name}=\"{Truncar(valor)}\"");
        }
    }

    private static string Truncar(string s, int max = 80)
        => s.Length <= max ? s : s[..max] + "...";
}
