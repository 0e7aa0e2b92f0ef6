using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-REG-002: el RegimenFiscalReceptor debe aplicar al tipo de persona
/// del RFC Receptor (longitud 12=moral, 13=física) según el catálogo de
/// regímenes fiscales. XAXX / XEXX se exime (esos casos los cubre la regla
/// REG-001, que exige '616').
/// </summary>
public sealed class ReglaTrasladoRegimenReceptorCoherente : IReglaSat
{
    private readonly ICatalogoRegimenFiscal _catalogo;

    public ReglaTrasladoRegimenReceptorCoherente(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-T-REG-002";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado: RegimenFiscalReceptor debe aplicar al tipo de persona del RFC receptor (XAXX/XEXX bypass).";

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

        var rfc = ctx.Traslado.Receptor.Rfc ?? string.Empty;
        // Generic RFCs are left to CFDI40-T-REG-001, which requires '616'. Without this exclusion
        // both rules would judge the same receptor regime.
        if (rfc is "XAXX010101000" or "XEXX010101000")
        {
            return false;
        }

        // Any RFC that is not 12 or 13 characters skips the rule rather than failing it. This also
        // covers null, which becomes empty above.
        return rfc.Length is 12 or 13;
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dto = ctx.Traslado!;
        var rfc = dto.Receptor.Rfc;
        var regimen = dto.Receptor.RegimenFiscalReceptor;
        // The length is guaranteed to be 12 or 13 by AplicaA: 12 means "moral" and 13 means
        // "fisica". The raw RFC is used here without the null fallback.
        var personaRfc = rfc.Length == 12 ? "moral" : "fisica";
        var aplicaA = _catalogo.AplicaA(regimen);

        // An unknown regime is reported as Ok. Only regimes known to the catalog can produce a
        // failure.
        if (aplicaA is null)
        {
            // Régimen desconocido al catálogo: esta regla no lo evalúa.
            return ResultadoRegla.Ok(Codigo);
        }

        // "ambos" accepts either kind of person. Otherwise the catalog value must equal the
        // derived kind exactly, compared ordinally.
        if (string.Equals(aplicaA, "ambos", StringComparison.Ordinal)
            || string.Equals(aplicaA, personaRfc, StringComparison.Ordinal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"RegimenFiscalReceptor={regimen} aplica a '{aplicaA}' pero RFC Receptor={rfc} es '{personaRfc}' (largo {rfc.Length}).",
            "/cfdi:Comprobante/cfdi:Receptor/@RegimenFiscalReceptor",
            new Dictionary<string, object?>
            {
                ["regimenFiscalReceptor"] = regimen,
                ["aplicaA"] = aplicaA,
                ["rfcReceptor"] = rfc,
                ["personaDerivada"] = personaRfc
            });
    }
}
