using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Esquemas;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-SCH-001 (esencial CASH-FIRO).
/// Valida que el XML del comprobante pase la validación estructural contra el XSD SAT
/// <c>cfdv40.xsd</c> (CFDI 4.0).
///
/// <para>
/// <b>Cobertura:</b> estructura, namespaces, orden de elementos, y validación interna
/// (pattern facets, longitudes, enumeraciones), usando el XmlSchemaSet de
/// <see cref="CargadorSchemasSat.Schemas"/>.
/// </para>
///
/// <para>
/// Si el XML consumido por el validador no declara el namespace 4.0 (ej. un CFDI 3.3),
/// la regla devuelve falla explicando el motivo.
/// </para>
/// </summary>
public sealed class ReglaEsquemaXsd : IReglaSat
{
    private const string Cfdi4Namespace = "http://www.sat.gob.mx/cfd/4";

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-SCH-001";

    /// <inheritdoc />
    public string Descripcion => "El XML del comprobante debe ser válido contra cfdv40.xsd (CFDI 4.0).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // With no XML document or no root element, the rule does not apply.
        var raiz = ctx.Xml?.DocumentElement;
        if (raiz is null) return false;

        // La validación XSD se ejecuta cuando tenemos el XML completo y al menos los atributos
        // mínimos presentes. Si el XML está vacío o no es un Comprobante, la regla no aplica.
        return !string.IsNullOrEmpty(raiz.GetAttribute("Sello"))
            && !string.IsNullOrEmpty(raiz.GetAttribute("Certificado"))
            && !string.IsNullOrEmpty(raiz.GetAttribute("NoCertificado"));
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Validar may be reached without AplicaA, so a missing XML is reported as Ok rather than
        // failing.
        if (ctx.Xml is null)
            return ResultadoRegla.Ok(Codigo); // La regla no aplica sin XML.

        var fallas = new List<string>();

        try
        {
            // The DOM is re-parsed as XDocument with line info so validation messages can report
            // line and column.
            var xdoc = XDocument.Parse(ctx.Xml.OuterXml, LoadOptions.SetLineInfo);
            // A document with no root yields an empty namespace, which then fails the namespace
            // check below.
            var ns = xdoc.Root?.Name.NamespaceName ?? string.Empty;

            // Si el XML declara un namespace distinto a cfdi/4, fallamos rápido.
            if (ns != Cfdi4Namespace)
            {
                fallas.Add(
                    $"El namespace raíz '{ns}' no corresponde al CFDI 4.0 " +
                    $"(esperado: '{Cfdi4Namespace}').");
            }
            else
            {
                // The handler collects warnings and errors alike instead of throwing, so every
                // schema problem is reported in one result.
                xdoc.Validate(CargadorSchemasSat.Schemas, (_, e) =>
                {
                    fallas.Add($"[{e.Severity}] Línea {e.Exception?.LineNumber}, " +
                               $"col {e.Exception?.LinePosition}: {e.Message}");
                });
            }
        }
        catch (XmlSchemaValidationException ex)
        {
            // Reached only if validation throws despite the handler; the message is kept as one
            // more failure.
            fallas.Add($"XmlSchemaValidationException: {ex.Message}");
        }
        catch (XmlException ex)
        {
            fallas.Add($"XmlException (XML malformado): {ex.Message}");
        }

        // Zero collected messages means the document passed both the namespace check and the
        // schema.
        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"El XML no valida contra cfdv40.xsd. Se detectaron {fallas.Count} error(es): " + string.Join(" | ", fallas),
            null,
            new Dictionary<string, object>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = fallas
            });
    }
}
