using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-AUT-006 · SAT Carta Porte 3.1 §2.x.5.6 (Anexo 20).
/// <para>
/// El nodo <c>&lt;cartaporte31:Seguros&gt;</c> requiere los atributos
/// <c>AseguraRespCivil</c> (string, mín 3, máx 50) y <c>PolizaRespCivil</c> (string, mín 3, máx 30).
/// Aquí validamos que no estén vacíos y los rangos de longitud del SAT.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteSeguros : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-AUT-006";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: Seguros debe tener AseguraRespCivil (3–50) y PolizaRespCivil (3–30).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // This assumes AplicaA ran first. Autotransporte and Seguros are read without null checks,
        // so a missing Seguros node throws instead of failing the rule.
        CartaPorteDto cp = ctx.Traslado!.CartaPorte!;
        SegurosDto seg = cp.Mercancias.Autotransporte.Seguros;

        // The whitespace test comes first so that the null-forgiving Length reads never see null.
        // Length counts UTF-16 chars, which is the 3–50 bound checked here.
        bool aseguraOk =
            !string.IsNullOrWhiteSpace(seg.AseguraRespCivil) &&
            seg.AseguraRespCivil!.Length >= 3 &&
            seg.AseguraRespCivil!.Length <= 50;

        // The same pattern applies with a 3–30 bound. For example, "AB" fails on length, and a
        // 31-char policy number also fails.
        bool polizaOk =
            !string.IsNullOrWhiteSpace(seg.PolizaRespCivil) &&
            seg.PolizaRespCivil!.Length >= 3 &&
            seg.PolizaRespCivil!.Length <= 30;

        if (aseguraOk && polizaOk)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Both fields are reported together even when only one is wrong, so the message alone does
        // not say which one failed.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Seguros inválidos: AseguraRespCivil='{seg.AseguraRespCivil}' (3–50) " +
            $"y PolizaRespCivil='{seg.PolizaRespCivil}' (3–30).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:Seguros",
            datos: new Dictionary<string, object?>
            {
                ["aseguraRespCivil"] = seg.AseguraRespCivil ?? "(null)",
                ["polizaRespCivil"]  = seg.PolizaRespCivil  ?? "(null)",
            });
    }
}
