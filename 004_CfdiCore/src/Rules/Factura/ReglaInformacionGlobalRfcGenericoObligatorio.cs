using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Cuando se declara un nodo InformacionGlobal en una factura, el RFC del
/// receptor DEBE ser el RFC genérico XAXX010101000. PUB-001 ya cubre el caso
/// "Nombre genérico" pero esta regla completa la simetría: el atributo
/// identificador del propio receptor no puede ser distinto cuando hay
/// InformacionGlobal declarada.
///
/// Código registrado: CFDI40-F-IG-005.
/// Severidad por defecto: Fatal.
/// </summary>
public sealed class ReglaInformacionGlobalRfcGenericoObligatorio : IReglaSat
{
    public string Codigo => "CFDI40-F-IG-005";

    public string Descripcion =>
        "Cuando hay InformacionGlobal, el RFC del receptor debe ser 'XAXX010101000'.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule fires on the node alone, whatever TipoDeComprobante is.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.InformacionGlobal is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var rfc = ctx.Factura!.Receptor.Rfc;

        // Case is ignored, matching PUB-001's trigger, so a lowercase generic RFC satisfies both
        // rules. A null RFC fails and appears blank in the message.
        if (string.Equals(rfc, "XAXX010101000", StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "Cuando el comprobante incluye InformacionGlobal, el RFC del receptor debe ser " +
            $"'XAXX010101000' (recibido '{rfc}').",
            "/cfdi:Comprobante/cfdi:Receptor/@Rfc",
            new Dictionary<string, object?>
            {
                ["rfcReceptorActual"] = rfc,
                ["rfcReceptorEsperado"] = "XAXX010101000",
                ["informacionGlobalPresente"] = true,
            });
    }
}
