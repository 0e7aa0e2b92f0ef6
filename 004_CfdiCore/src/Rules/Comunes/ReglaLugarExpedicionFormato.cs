using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-LP-001 (esencial CASH-FIRO).
/// El atributo <c>LugarExpedicion</c> debe ser un código postal mexicano de 5 dígitos.
/// El catálogo c_CodigoPostal del SAT es muy extenso — para evitar
/// embeber todo el catálogo, se valida formato.
///
/// <para>
/// <b>Cobertura:</b> Factura, Documento, Pago, Traslado conservan `LugarExpedicion` en sus DTOs.
/// </para>
/// </summary>
public sealed partial class ReglaLugarExpedicionFormato : IReglaSat
{
    /// <summary>
    /// The ASCII class [0-9] is used, so other Unicode digits do not match as \d would allow.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{5}$")]
    private static partial Regex CodigoPostal();

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-LP-001";

    /// <inheritdoc />
    public string Descripcion => "LugarExpedicion debe ser un código postal de 5 dígitos.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => ExtraerLugar(ctx) is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // A null place means the rule does not apply; an empty string reaches here and fails the
        // pattern.
        var lugar = ExtraerLugar(ctx)!;

        // Only the format is checked, not whether the postal code exists. Example: "00000" passes.
        if (CodigoPostal().IsMatch(lugar))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"LugarExpedicion '{lugar}' no es un código postal de 5 dígitos.",
            null,
            new Dictionary<string, object> { ["lugarExpedicion"] = lugar });
    }

    private static string? ExtraerLugar(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.LugarExpedicion,
        TipoComprobante.Documento => ctx.Documento?.LugarExpedicion,
        TipoComprobante.Pago => ctx.Pago?.LugarExpedicion,
        TipoComprobante.Traslado => ctx.Traslado?.LugarExpedicion,
        _ => null
    };
}
