/*
 * Checks that the receptor's DomicilioFiscalReceptor is exactly five ASCII digits on Factura,
 * Documento, Pago and Traslado documents. ExtraerDomicilio feeds both AplicaA and Validar, so a
 * missing document or a null domicile makes the rule not apply. Validar assumes AplicaA returned
 * true. The pattern comes from a GeneratedRegex method.
 */
using System.Text.RegularExpressions;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-DOM-001: DomicilioFiscalReceptor debe ser un código postal de 5 dígitos.
/// </summary>
/// <remarks>
/// Esta regla sólo verifica formato; no consulta la existencia del CP en un catálogo.
/// </remarks>
public sealed partial class ReglaDomicilioFiscalReceptorFormato : IReglaSat
{
    public string Codigo => "CFDI40-COM-DOM-001";
    public string Descripcion => "DomicilioFiscalReceptor debe ser un código postal de 5 dígitos.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Using [0-9] rather than \d limits matches to ASCII digits; "0123" and "012345" both fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{5}$")]
    private static partial Regex CodigoPostal();

    public bool AplicaA(ContextoCfdi ctx) => ExtraerDomicilio(ctx) is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var domicilio = ExtraerDomicilio(ctx)!;
        if (CodigoPostal().IsMatch(domicilio))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "DomicilioFiscalReceptor '" + domicilio + "' no es un código postal de 5 dígitos.",
            null,
            new Dictionary<string, object> { ["domicilioFiscalReceptor"] = domicilio });
    }

    /// <summary>
    /// An empty string is not null, so a document with an empty domicile still reaches Validar and
    /// is reported as a failure there.
    /// </summary>
    private static string? ExtraerDomicilio(ContextoCfdi ctx) =>
        ctx.Tipo switch
        {
            TipoComprobante.Factura => ctx.Factura?.Receptor.DomicilioFiscalReceptor,
            TipoComprobante.Documento => ctx.Documento?.Receptor.DomicilioFiscalReceptor,
            TipoComprobante.Pago => ctx.Pago?.Receptor.DomicilioFiscalReceptor,
            TipoComprobante.Traslado => ctx.Traslado?.Receptor.DomicilioFiscalReceptor,
            _ => null,
        };
}
