using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Los atributos NumRegIdTrib y ResidenciaFiscal del receptor se usan
/// juntos para identificar y localizar a un receptor extranjero. El XSD los
/// declara opcionales, pero en la práctica uno sin el otro no aporta datos
/// válidos para el CFDI.
///
/// El caso inverso (ResidenciaFiscal sin NumRegIdTrib) no se modela aquí.
///
/// Código registrado: CFDI40-F-NRT-003.
/// </summary>
public sealed class ReglaNumRegIdTribRequiereResidencia : IReglaSat
{
    public string Codigo => "CFDI40-F-NRT-003";

    public string Descripcion =>
        "Si Receptor.NumRegIdTrib está poblado, ResidenciaFiscal es obligatorio.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Aplica sólo cuando el emisor declaró un NumRegIdTrib real; sin él
    /// nada que validar y la regla queda inerte.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && !string.IsNullOrWhiteSpace(ctx.Factura.Receptor.NumRegIdTrib);

    /// <summary>
    /// A whitespace-only NumRegIdTrib never reaches this method because AplicaA excludes it.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var receptor = ctx.Factura!.Receptor;

        // A whitespace-only ResidenciaFiscal counts as missing. Whether the value is a valid
        // country is not checked here.
        if (!string.IsNullOrWhiteSpace(receptor.ResidenciaFiscal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Receptor.NumRegIdTrib='{receptor.NumRegIdTrib}' está declarado pero " +
            "ResidenciaFiscal está ausente; ambos atributos van juntos para receptores extranjeros.",
            "/cfdi:Comprobante/cfdi:Receptor/@ResidenciaFiscal",
            new Dictionary<string, object?>
            {
                ["rfcReceptor"] = receptor.Rfc ?? string.Empty,
                ["numRegIdTrib"] = receptor.NumRegIdTrib ?? string.Empty,
            });
    }
}
