using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Sellado;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CER-003 — El certificado referido por <c>Comprobante/@Certificado</c> debe
/// estar vigente al momento de la <c>Fecha</c> del comprobante (<c>NotBefore ≤ Fecha ≤ NotAfter</c>).
/// Tolerancia de 5 minutos de skew para absorber reloj del PAC/emisor desalineado.
/// </summary>
public sealed class ReglaVigenciaCertificado : IReglaSat
{
    /// <summary>Tolerancia para skew de reloj cliente↔server.</summary>
    public static readonly TimeSpan ToleranciaSkew = TimeSpan.FromMinutes(5);

    public string Codigo => "CFDI40-COM-CER-003";
    public string Descripcion => "El certificado debe estar vigente al momento de la Fecha del comprobante.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Skipped when there is no Fecha or no Certificado attribute. A missing certificate is
    /// therefore not reported by this rule.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ExtraerFecha(ctx) is null) return false;
        var root = ctx.Xml?.DocumentElement;
        return root is not null && !string.IsNullOrEmpty(root.GetAttribute("Certificado"));
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var certBase64 = ctx.Xml!.DocumentElement!.GetAttribute("Certificado");
        // The loaded certificate is disposed at the end of Validar. ConstruirDatos captures it, so
        // it must only be called before returning.
        using var cert = InspectorCertificado.Cargar(certBase64);

        // Both bounds are compared in UTC so that the comparison with the normalized Fecha is
        // kind-consistent.
        var notBeforeUtc = cert.NotBefore.ToUniversalTime();
        var notAfterUtc = cert.NotAfter.ToUniversalTime();

        // Fecha del comprobante: trátala como UTC para el cálculo. Si viene sin kind o como Local,
        // convierte asumiendo que el emisor la registró en la zona default de la máquina.
        var fechaRaw = ExtraerFecha(ctx)!.Value;
        // An Unspecified kind is treated as machine-local time. For example, 10:00 on a UTC-6 host
        // becomes 16:00Z, so the result depends on the host time zone.
        var fecha = fechaRaw.Kind switch
        {
            DateTimeKind.Utc => fechaRaw,
            DateTimeKind.Local => fechaRaw.ToUniversalTime(),
            _ => DateTime.SpecifyKind(fechaRaw, DateTimeKind.Local).ToUniversalTime()
        };

        // The reported values use the raw local times, not the UTC-normalized ones used for the
        // checks.
        Dictionary<string, object> ConstruirDatos() => new()
        {
            ["notBefore"] = cert.NotBefore.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["notAfter"] = cert.NotAfter.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["fechaComprobante"] = fechaRaw.ToString("yyyy-MM-ddTHH:mm:ss"),
        };

        // The upper bound is inclusive with 5 minutes of slack. For example, NotAfter 12:00Z
        // accepts Fecha up to 12:05:00Z and rejects 12:05:01Z.
        if (fecha > notAfterUtc + ToleranciaSkew)
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"Certificado vencido al momento de la emisión. NotAfter={cert.NotAfter:yyyy-MM-ddTHH:mm:ss} (UTC: {notAfterUtc:yyyy-MM-ddTHH:mm:ss}Z), " +
                $"Fecha={fechaRaw:yyyy-MM-ddTHH:mm:ss} (UTC: {fecha:yyyy-MM-ddTHH:mm:ss}Z).",
                "/cfdi:Comprobante/@Certificado",
                ConstruirDatos());
        }
        // The lower bound is symmetric: Fecha may be up to 5 minutes before NotBefore.
        if (fecha + ToleranciaSkew < notBeforeUtc)
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"Certificado todavía no vigente al momento de la emisión. " +
                $"NotBefore={cert.NotBefore:yyyy-MM-ddTHH:mm:ss} (UTC: {notBeforeUtc:yyyy-MM-ddTHH:mm:ss}Z), " +
                $"Fecha={fechaRaw:yyyy-MM-ddTHH:mm:ss} (UTC: {fecha:yyyy-MM-ddTHH:mm:ss}Z).",
                "/cfdi:Comprobante/@Certificado",
                ConstruirDatos());
        }
        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// Covers Factura, Pago, Traslado and Documento. Any other type yields null and disables the
    /// rule.
    /// </summary>
    private static DateTime? ExtraerFecha(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.Fecha,
        TipoComprobante.Pago => ctx.Pago?.Fecha,
        TipoComprobante.Traslado => ctx.Traslado?.Fecha,
        TipoComprobante.Documento => ctx.Documento?.Fecha,
        _ => null
    };
}
