/*
 * Checks UsoCFDI against the receiver regimes the catalog allows for it. The check passes when the
 * receiver regime is blank, or when the catalog returns no list or an empty one. Only a non-empty
 * list that lacks the regime fails, and that failure lists every admitted regime.
 */
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Helpers;

/// <summary>
/// Evaluador de la relación UsoCFDI × RegimenFiscalReceptor (SAT c_UsoCFDI).
/// </summary>
internal static class EvaluadorUsoRegimen
{
    public static ResultadoRegla Evaluar(
        ICatalogoUsoCfdi catUso,
        string codigo,
        NivelSeveridad severidad,
        string? usoCfdi,
        string? regimenReceptor)
    {
        if (string.IsNullOrWhiteSpace(regimenReceptor))
            return ResultadoRegla.Ok(codigo);

        // A null UsoCFDI is turned into a string before the lookup, so the catalog is never called
        // with null.
        var regimenesPermitidos = catUso.RegimenesReceptor(usoCfdi ?? string.Empty);
        if (regimenesPermitidos is null || regimenesPermitidos.Count == 0)
            return ResultadoRegla.Ok(codigo);

        // The match is ordinal and exact, so "601 " with a trailing space is not found in a list
        // holding "601".
        if (regimenesPermitidos.Contains(regimenReceptor, StringComparer.Ordinal))
            return ResultadoRegla.Ok(codigo);

        return ResultadoRegla.Falla(
            codigo,
            severidad,
            $"UsoCFDI={usoCfdi} no está admitido para RegimenFiscalReceptor={regimenReceptor}. " +
            $"El SAT admite: {string.Join(", ", regimenesPermitidos)}.",
            xpath: "/cfdi:Comprobante/cfdi:Receptor/@UsoCFDI",
            datos: new Dictionary<string, object?>
            {
                ["usoCfdi"] = usoCfdi ?? string.Empty,
                ["regimenFiscalReceptor"] = regimenReceptor,
                ["regimenesAdmitidos"] = regimenesPermitidos
            });
    }
}
