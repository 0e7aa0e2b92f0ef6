using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-RFC-002</c>: el RFC del Receptor debe cumplir la misma
/// estructura RFC que el emisor (12/13 chars o RFC genérico).
/// </summary>
/// <remarks>
/// La regla es simétrica a <see cref="ReglaRfcEmisor"/>; sólo cambia el campo del XML
/// que se inspecciona. El genérico especial <c>XEXX010101000</c> (extranjeros sin RFC
/// mexicano) también pasa por el formato — la regla que exige a este genérico cuando
/// hay <c>ResidenciaFiscal</c> es complementaria y vive aparte
/// (<see cref="ReglaResidenciaFiscalSoloXexx"/>).
/// </remarks>
public sealed class ReglaRfcReceptor : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-RFC-002";

    /// <inheritdoc />
    public string Descripcion => "El RFC del receptor debe cumplir con la estructura oficial del SAT.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // Same condition as the emisor rule: the rule applies only with a known tipo, a parsed
        // model and a non-null receptor Rfc.
        return ExtraerRfc(ctx) is not null;
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var rfc = ExtraerRfc(ctx);
        // The receptor goes through the same FormatosRfc.EsValido as the emisor. Whatever that
        // method accepts for generic RFCs is what this rule accepts.
        if (FormatosRfc.EsValido(rfc))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Failure data replaces a null RFC with "<null>" so the dictionary never holds null.
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"El RFC del receptor '{rfc}' no cumple con la estructura oficial " +
                     "(12 o 13 caracteres, o RFC genérico).",
            xpath: null,
            datos: new Dictionary<string, object>
            {
                ["rfc"] = rfc ?? "<null>",
            });
    }

    /// <summary>
    /// Unknown tipos or unparsed models give null, and the rule does not apply.
    /// </summary>
    private static string? ExtraerRfc(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura?.Receptor.Rfc,
        TipoComprobante.Pago      => ctx.Pago?.Receptor.Rfc,
        TipoComprobante.Traslado  => ctx.Traslado?.Receptor.Rfc,
        TipoComprobante.Documento => ctx.Documento?.Receptor.Rfc,
        _ => null,
    };
}
