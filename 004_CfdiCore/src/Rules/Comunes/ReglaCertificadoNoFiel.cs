using System.Security.Cryptography;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Sellado;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CER-004: Se detecta si el certificado es una FIEL (Firma Electrónica Avanzada)
/// en lugar de un CSD — el SAT no acepta FIEL para sellar CFDI.
///
/// La detección la realiza <see cref="InspectorCertificado.EsFiel"/>.
/// </summary>
/// <remarks>
/// Esta regla no aplica si el comprobante no trae el atributo Certificado.
/// </remarks>
public sealed class ReglaCertificadoNoFiel : IReglaSat
{
    /// <summary>
    /// Caps the Subject copied into the failure details, so a very long distinguished name cannot
    /// bloat the result.
    /// </summary>
    private const int MaxLargoSubjectEnDatos = 500;

    public string Codigo => "CFDI40-COM-CER-004";
    public string Descripcion => "El certificado debe ser CSD, no FIEL.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Skipped without a root element or with an empty Certificado attribute. Validar relies on
    /// this when it reads the attribute.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        var raiz = ctx.Xml?.DocumentElement;
        return raiz is not null && !string.IsNullOrEmpty(raiz.GetAttribute("Certificado"));
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var certificadoB64 = ctx.Xml!.DocumentElement!.GetAttribute("Certificado");

        // Loading and the FIEL test are delegated to InspectorCertificado. The certificate is
        // disposed when Validar returns.
        using var cert = InspectorCertificado.Cargar(certificadoB64);

        if (!InspectorCertificado.EsFiel(cert))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Subject is truncated to 500 characters. A 720-character subject is stored as its first
        // 500.
        var subject = cert.Subject ?? string.Empty;
        if (subject.Length > MaxLargoSubjectEnDatos)
        {
            subject = subject[..MaxLargoSubjectEnDatos];
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "El certificado parece ser FIEL (firma electrónica avanzada). Para emitir CFDI se requiere CSD (Certificado de Sello Digital).",
            "/cfdi:Comprobante/@Certificado",
            new Dictionary<string, object> { ["subjectCompleto"] = subject });
    }
}
