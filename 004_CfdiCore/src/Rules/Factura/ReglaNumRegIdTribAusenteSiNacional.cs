using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Un receptor con RFC mexicano nacional (12 chars personas morales, 13 chars
/// personas físicas) NO debe declarar NumRegIdTrib. Ese atributo es exclusivo
/// de receptores extranjeros.
///
/// El RFC genérico extranjero "XEXX010101000" sí puede llevarlo y queda
/// exento. Cualquier otro RFC nacional con NumRegIdTrib poblado es una falta:
/// devolviéndolo al emisor pre-firma ahorra una ida y vuelta al PAC.
///
/// Código registrado: CFDI40-F-NRT-002.
/// </summary>
public sealed class ReglaNumRegIdTribAusenteSiNacional : IReglaSat
{
    /// <summary>
    /// Only this exact ordinal string is exempted.
    /// </summary>
    private const string RfcGenericoExtranjero = "XEXX010101000";

    public string Codigo => "CFDI40-F-NRT-002";

    public string Descripcion => "El receptor con RFC nacional NO debe declarar NumRegIdTrib.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Aplica a comprobantes con RFC receptor de 12 o 13 chars (persona
    /// moral o física) y que NO sea el genérico extranjero.
    /// Si entra un RFC de otra longitud, esta regla lo deja fuera.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null)
        {
            return false;
        }

        // A null RFC becomes length 0 and so is left out.
        var rfc = ctx.Factura.Receptor.Rfc ?? string.Empty;
        var largo = rfc.Length;
        // Length alone marks an RFC as national; its format is not inspected. The generic foreign
        // RFC also has 13 chars, so it needs the explicit exemption below.
        if (largo is not 12 and not 13)
        {
            return false;
        }

        // The comparison is ordinal, so a lowercase generic foreign RFC is treated as national.
        if (string.Equals(rfc, RfcGenericoExtranjero, StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var receptor = ctx.Factura!.Receptor;
        var declarado = receptor.NumRegIdTrib ?? string.Empty;

        // A whitespace-only NumRegIdTrib counts as not declared and passes.
        if (string.IsNullOrWhiteSpace(declarado))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"El receptor con RFC nacional '{receptor.Rfc}' no debe declarar " +
            $"NumRegIdTrib (vino con valor '{declarado}'). Solo {RfcGenericoExtranjero} puede declararlo.",
            null, // sin campo específico, es una exclusión del conjunto
            new Dictionary<string, object?>
            {
                ["rfcReceptor"] = receptor.Rfc ?? string.Empty,
                ["numRegIdTribEnviado"] = declarado,
            });
    }
}
