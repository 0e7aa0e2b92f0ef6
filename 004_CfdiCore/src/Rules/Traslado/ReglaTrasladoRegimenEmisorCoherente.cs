/*
 * Checks that the issuer's RegimenFiscal fits the person type implied by the length of the
 * issuer's RFC: 12 characters means moral and 13 means física. The injected catalog's answer for
 * the regime is compared with "ambos" and with the derived type. The rule passes on either match,
 * and also passes when the catalog returns null. Otherwise it fails fatally at the issuer's
 * RegimenFiscal XPath.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-REG-003: el RegimenFiscal del Emisor debe aplicar al tipo de
/// persona derivado del RFC (12=moral, 13=física) según el catálogo de
/// regímenes fiscales.
/// </summary>
public sealed class ReglaTrasladoRegimenEmisorCoherente : IReglaSat
{
    /// <summary>
    /// Catalog queried with the regime code. The constructor rejects a null catalog, so Validar
    /// never checks it.
    /// </summary>
    private readonly ICatalogoRegimenFiscal _catalogo;

    public ReglaTrasladoRegimenEmisorCoherente(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-T-REG-003";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado: RegimenFiscal del Emisor debe aplicar al tipo de persona derivado del largo del RFC.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Traslado;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Traslado || ctx.Traslado is null)
        {
            return false;
        }

        var rfc = ctx.Traslado.Emisor.Rfc ?? string.Empty;
        // A null RFC is treated as empty, so an RFC that is null or of any other length skips the
        // rule instead of being judged.
        return rfc.Length is 12 or 13;
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dto = ctx.Traslado!;
        var rfc = dto.Emisor.Rfc;
        var regimen = dto.Emisor.RegimenFiscal;
        // Only lengths 12 and 13 reach this point, so any RFC that is not 12 characters is 13 and
        // maps to "fisica".
        var personaRfc = rfc.Length == 12 ? "moral" : "fisica";
        var aplicaA = _catalogo.AplicaA(regimen);

        if (aplicaA is null)
        {
            // Régimen desconocido al catálogo: esta regla no lo evalúa.
            return ResultadoRegla.Ok(Codigo);
        }

        // Example: a 13-character RFC with a regime the catalog gives as "moral" fails, while a
        // regime given as "ambos" passes.
        if (string.Equals(aplicaA, "ambos", StringComparison.Ordinal)
            || string.Equals(aplicaA, personaRfc, StringComparison.Ordinal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"RegimenFiscal={regimen} aplica a '{aplicaA}' pero RFC Emisor={rfc} es '{personaRfc}' (largo {rfc.Length}).",
            "/cfdi:Comprobante/cfdi:Emisor/@RegimenFiscal",
            new Dictionary<string, object?>
            {
                ["regimenFiscal"] = regimen,
                ["aplicaA"] = aplicaA,
                ["rfcEmisor"] = rfc,
                ["personaDerivada"] = personaRfc
            });
    }
}
