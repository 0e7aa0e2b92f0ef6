using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-RES-001</c>: la <c>ResidenciaFiscal</c> sólo puede declararse cuando
/// el receptor tiene el RFC genérico extranjero <see cref="RfcGenericoExtranjero"/>
/// (XEXX010101000).
/// </summary>
/// <remarks>
/// <para>
/// El SAT dice "cuando la residencia es del extranjero, el RFC debe ser genérico". La
/// regla exige que si <c>ResidenciaFiscal</c> está presente, el <c>Rfc</c> sea
/// exactamente <see cref="RfcGenericoExtranjero"/>.
/// </para>
/// <para>
/// Referencia: Guía de llenado CFDI 4.0 — campo <c>ResidenciaFiscal</c> del Receptor,
/// usa claves de <c>c_Pais</c> y requiere RFC genérico extranjero.
/// </para>
/// </remarks>
public sealed class ReglaResidenciaFiscalSoloXexx : IReglaSat
{
    /// <summary>RFC genérico para extranjeros sin domicilio fiscal en México.</summary>
    private const string RfcGenericoExtranjero = "XEXX010101000";

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-RES-001";

    /// <inheritdoc />
    public string Descripcion =>
        $"El receptor solo puede declarar ResidenciaFiscal cuando su RFC es {RfcGenericoExtranjero}.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // La regla aplica siempre que haya Receptor disponible. El disparo real
        // (¿está mal usada la residencia con este RFC?) lo decide Validar leyendo
        // los campos del receptor por el per-tipo.
        return ExtraerReceptor(ctx) is not null;
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Safe only after AplicaA has confirmed there is a receptor for this tipo.
        var receptor = ExtraerReceptor(ctx)!;

        // Null fields become empty strings so the checks and the failure message never deal with
        // null.
        var rfcReceptor = receptor.Rfc ?? string.Empty;
        var residencia = receptor.ResidenciaFiscal ?? string.Empty;
        // A whitespace-only residence counts as absent and never triggers the failure.
        var tieneResidencia = !string.IsNullOrWhiteSpace(residencia);
        // The comparison is ordinal and case-sensitive, so "xexx010101000" does not count as the
        // generic RFC and fails if it carries a residence.
        var esGenericoExtranjero = string.Equals(rfcReceptor, RfcGenericoExtranjero, StringComparison.Ordinal);

        // La ResidenciaFiscal sólo se declara cuando el receptor es genérico
        // extranjero. Cualquier otra combinación (con o sin residencia) es válida.
        if (tieneResidencia && !esGenericoExtranjero)
        {
            // The only failing combination is residence present and RFC other than the generic
            // one. The generic RFC without a residence passes here.
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: $"Solo el RFC genérico extranjero '{RfcGenericoExtranjero}' puede declarar " +
                         $"ResidenciaFiscal. Receptor con RFC '{rfcReceptor}' la trae con valor '{residencia}'.",
                xpath: null,
                datos: new Dictionary<string, object>
                {
                    ["rfcReceptor"] = rfcReceptor,
                    ["residenciaFiscal"] = residencia,
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// Extrae el <see cref="ReceptorDto"/> del per-tipo del contexto canónico
    /// (FACTURA, PAGO, DOCUMENTO, TRASLADO). Retorna <c>null</c> si el tipo es
    /// DESCONOCIDO o el per-tipo aún no fue parseado.
    /// </summary>
    private static ReceptorDto? ExtraerReceptor(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura?.Receptor,
        TipoComprobante.Documento => ctx.Documento?.Receptor,
        TipoComprobante.Pago      => ctx.Pago?.Receptor,
        TipoComprobante.Traslado  => ctx.Traslado?.Receptor,
        _ => null,
    };
}
