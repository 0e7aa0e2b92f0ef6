/*
 * Checks that the issuer postal code inside the foreign-trade complement is made of exactly five
 * ASCII digits. It uses one shared compiled regex and fails fatally on any other value.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-130 — El CP del emisor del complemento debe tener exactamente 5 dígitos.
/// Longitud estricta, sin validar contra el catálogo c_CodigoPostal aquí.
/// </summary>
public sealed class ReglaEmisorCpFormato : IReglaSat
{
    /// <summary>
    /// The pattern is anchored at both ends and limited to the characters 0-9. So "01234" passes,
    /// while "1234", "123456" and "12 34" fail.
    /// </summary>
    private static readonly Regex CpRegex = new("^[0-9]{5}$", RegexOptions.Compiled);

    public string Codigo => "CFDI40-CCE-130";
    public string Descripcion => "El código postal del emisor debe tener exactamente 5 dígitos.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cp = ctx.Factura!.ComercioExterior!.Emisor.Domicilio.CodigoPostal;
        // A null code fails as well, and the data dictionary then records it as an empty string.
        if (cp is not null && CpRegex.IsMatch(cp)) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"El código postal del emisor '{cp}' debe tener exactamente 5 dígitos.", null,
            new Dictionary<string, object> { ["codigoPostal"] = cp ?? string.Empty });
    }
}
