using System.Xml;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Sellado;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-CER-005</c>: el RFC embebido en el <b>Subject</b> del certificado
/// (CSD) debe coincidir con el RFC del <c>Emisor@Rfc</c> del comprobante.
/// </summary>
/// <remarks>
/// Es la regla "ancla" del match cert↔CSD. Esta regla usa
/// <see cref="InspectorCertificado.RfcDelSubject"/> para obtener el RFC del Subject.
///
/// <para>
/// Si el match falla aquí, SAT devuelve uno de tres códigos: <c>CFDI40173</c>
/// ("RFC del comprobante no coincide con el certificado"), <c>CFDI40169</c> ("no se
/// puede obtener RFC del Subject") o, como catch-all histórico, <c>CFDI40102</c>
/// (el bucket de los rechazos CSD: el sello queda invalidado aunque la firma verifique
/// en local). La regla da al emisor un mensaje accionable con el RFC exacto que se
/// extrajo del certificado.
/// </para>
/// </remarks>
public sealed class ReglaRfcCertificadoCoincideEmisor : IReglaSat
{
    /// <summary>Código estable CFDI40-COM-CER-005.</summary>
    public string Codigo => "CFDI40-COM-CER-005";

    /// <summary>Descripción humana del check.</summary>
    public string Descripcion => "El RFC del Subject del certificado debe coincidir con el RFC del Emisor.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // The rule applies only when the emisor RFC can be read and the root element has a
        // non-empty Certificado attribute.
        if (ExtraerRfcEmisor(ctx) is null) return false;
        var comprobante = ctx.Xml?.DocumentElement;
        return comprobante != null && !string.IsNullOrEmpty(comprobante.GetAttribute("Certificado"));
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Validar assumes AplicaA ran first. Both null-forgiving operators depend on the Xml and
        // its root element existing.
        var comprobante = ctx.Xml!.DocumentElement!;
        var certificadoB64 = comprobante.GetAttribute("Certificado");
        // The certificate is disposed when Validar returns, on every branch.
        using var cert = InspectorCertificado.Cargar(certificadoB64);
        var rfcCert = InspectorCertificado.RfcDelSubject(cert);
        var rfcEmisor = ExtraerRfcEmisor(ctx) ?? string.Empty;
        // The Subject goes into Datos capped at MaxLargoSubjectEnDatos characters, so a long
        // Subject cannot inflate the stored result. For example, a 620-character Subject is stored
        // as its first 500 characters.
        var subjectCompleto = cert.Subject ?? string.Empty;
        if (subjectCompleto.Length > MaxLargoSubjectEnDatos)
            subjectCompleto = subjectCompleto[..MaxLargoSubjectEnDatos];

        // A Subject with no extractable RFC gets its own message with a placeholder, so it is not
        // reported as a plain mismatch.
        if (rfcCert is null)
        {
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: "No se pudo extraer un RFC mexicano del Subject del certificado.",
                xpath: "/cfdi:Comprobante/@Certificado",
                datos: new Dictionary<string, object>
                {
                    ["rfcCertificado"] = "(no extraído)",
                    ["rfcEmisor"] = rfcEmisor,
                    ["subjectCompleto"] = subjectCompleto,
                });
        }

        // Case-insensitive comparison, so "aaa010101aaa" in the certificate matches "AAA010101AAA"
        // in the Emisor.
        if (!string.Equals(rfcCert, rfcEmisor, StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: $"El RFC del certificado ('{rfcCert}') no coincide con el del Emisor ('{rfcEmisor}').",
                xpath: "/cfdi:Comprobante/@Certificado",
                datos: new Dictionary<string, object>
                {
                    ["rfcCertificado"] = rfcCert,
                    ["rfcEmisor"] = rfcEmisor,
                    ["subjectCompleto"] = subjectCompleto,
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// Unknown tipos, or a null per-tipo model, give null and the rule does not apply.
    /// </summary>
    private static string? ExtraerRfcEmisor(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura?.Emisor.Rfc,
        TipoComprobante.Pago      => ctx.Pago?.Emisor.Rfc,
        TipoComprobante.Traslado  => ctx.Traslado?.Emisor.Rfc,
        TipoComprobante.Documento => ctx.Documento?.Emisor.Rfc,
        _ => null,
    };

    /// <summary>Máxima longitud del Subject persistido en <c>Datos</c> (~500 chars).</summary>
    private const int MaxLargoSubjectEnDatos = 500;
}
