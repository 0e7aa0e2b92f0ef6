/*
 * Builds one shared XmlSchemaSet from XSD files embedded in this assembly, covering CFDI 4.0, the
 * stamp, Pagos 2.0, ComercioExterior 2.0, CartaPorte 3.1 and their type and catalog schemas. The
 * set is compiled on first access to Schemas and then reused. Every schema comes from a manifest
 * resource and none from the network.
 */
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace Cfdi.Core.Esquemas;

public static class CargadorSchemasSat
{
    private const string RecursoXmldsig = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.xmldsig-core-schema.xsd";
    private const string RecursoTdCfdi = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.tdCFDI.xsd";
    private const string RecursoCatCfdi = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.catCFDI.xsd";
    private const string RecursoCfdv40 = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.cfdv40.xsd";
    private const string RecursoTfd11 = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.TimbreFiscalDigitalv11.xsd";
    private const string RecursoCatPagos = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.catPagos.xsd";
    private const string RecursoPagos20 = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.Pagos20.xsd";
    private const string RecursoCatComExt = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.catComExt.xsd";
    private const string RecursoCce20 = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.ComercioExterior20.xsd";
    private const string RecursoCatCartaPorte = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.catCartaPorte.xsd";
    private const string RecursoCartaPorte31 = $"{nameof(Cfdi)}.{nameof(Core)}.{nameof(Esquemas)}.Resources.CartaPorte31.xsd";

    public const string NamespaceXmldsig = "http://www.w3.org/2000/09/xmldsig#";
    public const string NamespaceTdCfdi = "http://www.sat.gob.mx/sitio_internet/cfd/tipoDatos/tdCFDI";
    public const string NamespaceCatCfdi = "http://www.sat.gob.mx/sitio_internet/cfd/catalogos";
    public const string NamespaceCfdi40 = "http://www.sat.gob.mx/cfd/4";
    public const string NamespaceTfd11 = "http://www.sat.gob.mx/TimbreFiscalDigital";
    public const string NamespaceCatPagos = "http://www.sat.gob.mx/sitio_internet/cfd/catalogos/Pagos";
    public const string NamespacePagos20 = "http://www.sat.gob.mx/Pagos20";
    public const string NamespaceCatComExt = "http://www.sat.gob.mx/sitio_internet/cfd/catalogos/ComExt";
    public const string NamespaceCce20 = "http://www.sat.gob.mx/ComercioExterior20";
    public const string NamespaceCatCartaPorte = "http://www.sat.gob.mx/sitio_internet/cfd/catalogos/CartaPorte";
    public const string NamespaceCartaPorte31 = "http://www.sat.gob.mx/CartaPorte31";

    /// <summary>
    /// Lazy compiles the set at most once across threads. With this thread-safe mode, an exception
    /// thrown while compiling is cached, so a missing or invalid resource fails every later access
    /// to Schemas, not just the first.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> _schemas = new(Compilar, isThreadSafe: true);

    public static XmlSchemaSet Schemas => _schemas.Value;

    private static XmlSchemaSet Compilar()
    {
        // With no resolver, xs:import and xs:include locations are not fetched. Every referenced
        // namespace must therefore be added explicitly below from resources.
        var set = new XmlSchemaSet { XmlResolver = null };

        AgregarDesdeRecurso(set, NamespaceXmldsig, RecursoXmldsig);
        AgregarDesdeRecurso(set, NamespaceTdCfdi, RecursoTdCfdi);
        AgregarDesdeRecurso(set, NamespaceCatCfdi, RecursoCatCfdi);
        AgregarDesdeRecurso(set, NamespaceCfdi40, RecursoCfdv40);
        AgregarDesdeRecurso(set, NamespaceTfd11, RecursoTfd11);
        AgregarDesdeRecurso(set, NamespaceCatPagos, RecursoCatPagos);
        AgregarDesdeRecurso(set, NamespacePagos20, RecursoPagos20);
        AgregarDesdeRecurso(set, NamespaceCatComExt, RecursoCatComExt);
        AgregarDesdeRecurso(set, NamespaceCce20, RecursoCce20);
        AgregarDesdeRecurso(set, NamespaceCatCartaPorte, RecursoCatCartaPorte);
        AgregarDesdeRecurso(set, NamespaceCartaPorte31, RecursoCartaPorte31);

        // Compile resolves references across all added schemas at once. A namespace missing from
        // the list above surfaces here as a schema exception.
        set.Compile();
        return set;
    }

    private static void AgregarDesdeRecurso(XmlSchemaSet set, string targetNamespace, string nombreRecurso)
    {
        var asm = typeof(CargadorSchemasSat).Assembly;

        // A missing resource is reported together with the names that do exist, so a mismatch in
        // the name pattern is visible in the message.
        using var stream = asm.GetManifestResourceStream(nombreRecurso)
            ?? throw new InvalidOperationException(
                $"No se encontró el recurso embebido '{nombreRecurso}'. " +
                $"Recursos disponibles: {string.Join(", ", asm.GetManifestResourceNames())}");

        // DTDs are ignored and no resolver is set, so reading a schema never loads external
        // entities or files.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null
        };

        using var reader = XmlReader.Create(stream, settings);
        // If the XSD's own targetNamespace differs from the namespace passed here, Add throws. The
        // constant pairs in Compilar must therefore match each file.
        set.Add(targetNamespace, reader);
    }
}
