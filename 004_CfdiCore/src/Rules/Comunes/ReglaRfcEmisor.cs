using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-RFC-001</c>: el RFC del Emisor debe cumplir con la estructura
/// oficial — 12 chars (morales) o 13 (físicas).
/// </summary>
/// <remarks>
/// Usa <see cref="FormatosRfc.EsValido"/> como fuente única de la estructura RFC para
/// evitar duplicación con <see cref="ReglaRfcReceptor"/>.
/// </remarks>
public sealed class ReglaRfcEmisor : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-RFC-001";

    /// <inheritdoc />
    public string Descripcion => "El RFC del emisor debe cumplir con la estructura oficial del SAT.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // The rule applies only when the tipo is known and its model is parsed. An emisor with a
        // null Rfc inside a parsed model still gives null here and skips the rule.
        return ExtraerRfc(ctx) is not null;
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var rfc = ExtraerRfc(ctx);
        // FormatosRfc holds the structure definition, so changing it also changes
        // ReglaRfcReceptor.
        if (FormatosRfc.EsValido(rfc))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The message and data handle a null RFC by writing "<null>", because the dictionary value
        // cannot be null.
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"El RFC del emisor '{rfc}' no cumple con la estructura oficial " +
                     "(12 o 13 caracteres, letras + fecha + homoclave).",
            xpath: null,
            datos: new Dictionary<string, object>
            {
                ["rfc"] = rfc ?? "<null>",
            });
    }

    private static string? ExtraerRfc(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura?.Emisor.Rfc,
        TipoComprobante.Pago      => ctx.Pago?.Emisor.Rfc,
        TipoComprobante.Traslado  => ctx.Traslado?.Emisor.Rfc,
        TipoComprobante.Documento => ctx.Documento?.Emisor.Rfc,
        _ => null,
    };
}
