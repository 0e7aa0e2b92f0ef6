using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Toda factura válida en flujo SAT 4.0 debe llevar <c>Version="4.0"</c>. El XSD ya
/// rechaza valores fuera del enum, pero si la regla no falla explícitamente el motor
/// no deja evidencia en el reporte de auditoría de la versión correcta del comprobante.
/// </summary>
public sealed class ReglaVersionCfdi40 : IReglaSat
{
    private const string VersionRequerida = "4.0";

    public string Codigo => "CFDI40-COM-VER-001";
    public string Descripcion => "El atributo Version del comprobante debe ser \"4.0\".";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Needs only a parsed root element. It runs regardless of context type.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ctx.Xml?.DocumentElement is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var root = ctx.Xml!.DocumentElement!;
        // XmlElement.GetAttribute returns an empty string, not null, when the attribute is absent.
        // That is why the detail message checks IsNullOrEmpty.
        var version = root.GetAttribute("Version");

        // Exact ordinal string match: "4.00" or " 4.0" fail even though they are numerically
        // equal.
        if (version == VersionRequerida) return ResultadoRegla.Ok(Codigo);

        var detalle = string.IsNullOrEmpty(version)
            ? "el atributo Version está ausente o vacío"
            : $"el atributo Version es '{version}'";

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Se esperaba Version=\"{VersionRequerida}\" en el comprobante; {detalle}.",
            "/cfdi:Comprobante/@Version",
            new Dictionary<string, object>
            {
                ["versionEsperada"] = VersionRequerida,
                ["versionEncontrada"] = version
            });
    }
}
