using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-RFC-004 (esencial CASH-FIRO).
/// El emisor de un CFDI NO puede tener un RFC genérico
/// (<c>XAXX010101000</c> ni <c>XEXX010101000</c>).
/// Son RFCs reservados para receptores.
///
/// <para>
/// <b>Origen:</b> reclasificación. Antes era una regla estática embebida en motores
/// fiscales específicos. Ahora vive como plugin <see cref="IReglaSat"/> reusable que se
/// aplica a todos los tipos comprobante.
/// </para>
/// </summary>
public sealed class ReglaEmisorRfcNoGenerico : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-RFC-004";

    /// <inheritdoc />
    public string Descripcion => "El RFC del emisor no puede ser genérico (XAXX/XEXX). El emisor debe ser un contribuyente real.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // Empty or missing emitter RFC makes the rule not apply, so Validar never sees a null or
        // empty RFC from this path.
        var rfc = ExtraerRfc(ctx);
        return rfc is not null && rfc.Length > 0;
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var rfc = ExtraerRfc(ctx);

        // Exact ordinal comparison: a lowercase or padded generic RFC does not match and passes as
        // a real taxpayer.
        if (rfc != "XAXX010101000" && rfc != "XEXX010101000")
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"El RFC del emisor '{rfc}' es genérico (XAXX/XEXX). El emisor de un CFDI debe ser un contribuyente real con RFC propio.",
            null,
            new Dictionary<string, object> { ["rfc"] = rfc! });
    }

    /// <summary>
    /// Unknown document types yield null, which AplicaA treats as not applicable.
    /// </summary>
    private static string? ExtraerRfc(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.Emisor.Rfc,
        TipoComprobante.Pago => ctx.Pago?.Emisor.Rfc,
        TipoComprobante.Traslado => ctx.Traslado?.Emisor.Rfc,
        TipoComprobante.Documento => ctx.Documento?.Emisor.Rfc,
        _ => null
    };
}
