using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-USO-001 — Cuando el receptor es público general (XAXX/XEXX) el
/// UsoCFDI debe ser exclusivamente <c>S01</c> ("Sin efectos fiscales"), según el
/// catálogo SAT c_UsoCFDI ("por operaciones con el público en general no se
/// requiere conocer el uso al que se destinará..."). Cualquier otro valor genera
/// rechazo por PAC.
/// </summary>
public sealed class ReglaUsoCfdiGenericoS01 : IReglaSat
{
    /// <summary>
    /// The RFC values that identify a generic recipient, national or foreign.
    /// </summary>
    private const string GenericoNacional = "XAXX010101000";
    private const string GenericoExtranjero = "XEXX010101000";
    private const string UsoCfdiRequerido = "S01";

    public string Codigo => "CFDI40-F-USO-001";
    public string Descripcion =>
        "Receptor genérico (XAXX/XEXX) requiere UsoCFDI='S01' (Sin efectos fiscales).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Receptor RFC matching ignores case, so "xaxx010101000" also triggers the rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        (string.Equals(ctx.Factura.Receptor.Rfc, GenericoNacional, StringComparison.OrdinalIgnoreCase)
      || string.Equals(ctx.Factura.Receptor.Rfc, GenericoExtranjero, StringComparison.OrdinalIgnoreCase));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        // The UsoCFDI check is ordinal and case-sensitive. Only exactly "S01" passes; "s01" fails
        // even though the RFC match ignored case.
        if (string.Equals(f.UsoCFDI, UsoCfdiRequerido, StringComparison.Ordinal))
            return ResultadoRegla.Ok(Codigo);

        // A null UsoCFDI also ends up here, and the message shows it as an empty value between the
        // quotes.
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Receptor con RFC genérico '{f.Receptor.Rfc}' requiere UsoCFDI='{UsoCfdiRequerido}'; " +
            $"se recibió '{f.UsoCFDI}'.",
            xpath: "/cfdi:Comprobante/cfdi:Receptor/@UsoCFDI",
            datos: new Dictionary<string, object?>
            {
                ["rfcReceptor"] = f.Receptor.Rfc,
                ["usoCfdiEsperado"] = UsoCfdiRequerido,
                ["usoCfdiEncontrado"] = f.UsoCFDI
            });
    }
}
