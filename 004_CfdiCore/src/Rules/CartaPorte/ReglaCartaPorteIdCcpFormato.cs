/*
 * Validates that the Carta Porte IdCCP matches a source-generated pattern: the literal prefix CCC,
 * then hex groups of 5, 4, 4, 4 and 12 separated by hyphens, for 36 characters in total. A
 * non-matching or absent value is reported as Fatal, and the value is echoed in the details.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed partial class ReglaCartaPorteIdCcpFormato : IReglaSat
{
    /// <summary>
    /// The length works out as 3 + 5 + 4 + 4 + 4 + 12 plus four hyphens, which is 36. Hex digits
    /// may be upper or lower case, but the prefix must be uppercase C. Example:
    /// CCC12345-ABCD-ef01-2345-6789abcdef01 matches.
    /// </summary>
    [GeneratedRegex("^C{3}[0-9A-Fa-f]{5}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$")]
    private static partial Regex FormatoIdCcp();

    public string Codigo => "CFDI40-CP-CCP-001";
    public string Descripcion => "Carta Porte: IdCCP requerido con formato CCC+UUID (36 caracteres).";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // A null IdCCP becomes an empty string, so IsMatch gets non-null input and the failure
        // reports an empty value.
        var idCcp = ctx.Traslado!.CartaPorte!.IdCCP ?? string.Empty;

        if (FormatoIdCcp().IsMatch(idCcp))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"IdCCP='{idCcp}' debe ser 36 caracteres con formato CCC+UUID (Carta Porte 3.1).",
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/@IdCCP",
            new Dictionary<string, object?> { ["idCcp"] = idCcp });
    }
}
