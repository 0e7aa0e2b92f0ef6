using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-FOL-001: FolioExterno (mapeado a atributo Folio del Comprobante) es opcional pero,
/// si está, debe matchear la regex de SAT: 1..40 caracteres [A-Za-zÑñ0-9&amp;,.()-/] sin espacios.
///
/// SAT spec: Folio es String con minLength=1 maxLength=40.
/// </summary>
public sealed partial class ReglaFolioExternoRegex : IReglaSat
{
    public string Codigo => "CFDI40-F-FOL-001";
    public string Descripcion => "FolioExterno debe matchear regex SAT (1..40 chars alfanum + Ñ + & . , - / ( )).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// A null or empty folio skips the rule, because the field is optional. The {1,40} lower bound
    /// therefore matters only for non-empty input.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && !string.IsNullOrEmpty(ctx.Factura.FolioExterno);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var folio = ctx.Factura!.FolioExterno!;
        // The pattern has no space and no anchors beyond ^ and $, so a folio with an inner space
        // or a 41st character fails. Example: "A-123/2024" passes, and "A 123" fails.
        if (Folio().IsMatch(folio))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"FolioExterno '{folio}' no respeta la sintaxis SAT.",
            "/cfdi:Comprobante/@Folio",
            new Dictionary<string, object?>
            {
                ["folio"] = folio,
                ["longitud"] = folio.Length,
            });
    }

    /// <summary>
    /// Regex compilado por el source generator. Caracteres permitidos:
    ///   A-Z mayúsculas + Ñ, a-z minúsculas + ñ, 0-9 dígitos,
    ///   operadores/puntuación: &amp; , . ( ) - /
    /// Longitud 1..40.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-zÑñ0-9&,.()\-/]{1,40}$")]
    private static partial Regex Folio();
}
