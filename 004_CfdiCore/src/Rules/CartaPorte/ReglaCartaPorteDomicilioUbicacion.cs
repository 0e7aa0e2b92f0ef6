/*
 * Checks the Domicilio of each Carta Porte location in list order and stops at the first location
 * with a bad field. The fatal failure reports the field name and the zero-based location index.
 * PrimerCampoInvalido runs its checks in a fixed sequence and returns the first failing field
 * name, or null. A domicile with several problems therefore reports only the earliest one. The
 * Carta Porte's single TranspInternac value decides whether every country must be MEX.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-DOM-001. Cada <c>cartaporte31:Ubicacion/cartaporte31:Domicilio</c>
/// debe cumplir:
/// <list type="bullet">
/// <item><description><c>Estado</c> obligatorio, máx. 30 caracteres.</description></item>
/// <item><description><c>Pais</c> obligatorio.</description></item>
/// <item><description><c>CodigoPostal</c> obligatorio, de 1 a 12 caracteres.</description></item>
/// <item><description><c>Calle</c>, si se declara, máx. 100 caracteres.</description></item>
/// <item><description>Si <c>TranspInternac=No</c> (nacional): <c>Pais</c> debe valer
///   <c>MEX</c>.</description></item>
/// <item><description>Si <c>Pais=MEX</c>, <c>CodigoPostal</c> debe ser exactamente 5 dígitos
///   (<c>^[0-9]{5}$</c>).</description></item>
/// </list>
/// </summary>
public sealed partial class ReglaCartaPorteDomicilioUbicacion : IReglaSat
{
    /// <summary>
    /// The regex is source-generated and anchored at both ends, so it requires exactly five ASCII
    /// digits: '01234' passes, while '1234' and 'A1234' fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{5}$")]
    private static partial Regex CpMexicano();

    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-DOM-001";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: el Domicilio de cada Ubicacion debe cumplir Estado/Pais/CodigoPostal.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cp = ctx.Traslado!.CartaPorte!;
        for (var i = 0; i < cp.Ubicaciones.Count; i++)
        {
            // The international flag comes from the Carta Porte rather than from the location, so
            // one value governs every domicile.
            var motivo = PrimerCampoInvalido(cp.Ubicaciones[i].Domicilio, cp.TranspInternac);
            if (motivo is not null)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Ubicacion #{i + 1}: Domicilio inválido en campo '{motivo}'.",
                    "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Ubicaciones/cartaporte31:Ubicacion/cartaporte31:Domicilio",
                    new Dictionary<string, object?>
                    {
                        ["indiceUbicacion"] = i,
                        ["campo"] = motivo,
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// Order matters here. The length checks on Estado and CodigoPostal run only after their blank
    /// checks, so they never see null. Pais is likewise confirmed non-blank before the MEX
    /// comparisons.
    /// </summary>
    private static string? PrimerCampoInvalido(DomicilioDto dom, string transpInternac)
    {
        if (string.IsNullOrWhiteSpace(dom.Estado))
        {
            return "Estado";
        }

        if (dom.Estado.Length > 30)
        {
            return "Estado";
        }

        if (string.IsNullOrWhiteSpace(dom.Pais))
        {
            return "Pais";
        }

        if (string.IsNullOrWhiteSpace(dom.CodigoPostal))
        {
            return "CodigoPostal";
        }

        // After the blank check the length is at least one, so only the upper bound can fail. For
        // example, a 13-character postal code returns CodigoPostal.
        if (dom.CodigoPostal.Length is < 1 or > 12)
        {
            return "CodigoPostal";
        }

        // For a null Calle the lifted length is null, the comparison is false, and the optional
        // street passes.
        if (dom.Calle?.Length > 100)
        {
            return "Calle";
        }

        // TranspInternac="Sí" → cualquier país; TranspInternac="No" → operación
        // nacional, debe ser MEX.
        if (transpInternac == "No" && dom.Pais != "MEX")
        {
            return "Pais";
        }

        // The country is compared exactly, so 'mex' skips the five-digit check. A code that passed
        // the 1–12 length check still fails here when Pais is MEX, for example '1234'.
        if (dom.Pais == "MEX" && !CpMexicano().IsMatch(dom.CodigoPostal))
        {
            return "CodigoPostal";
        }

        return null;
    }
}
