/*
 * Supplies the static pieces that CFDI 4.0 builders combine. These are a document whose root
 * carries the cfdi and xsi namespaces and Version, helpers for required and optional attributes,
 * and writers that add the shared nodes to that root. Each writer appends at the end of the root,
 * so derived builders must call them in schema order. Amounts, quantities and rates are turned
 * into text through FormatosSat.
 */
using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>
/// Piezas comunes de los constructores CFDI 4.0: el documento con su raíz
/// <c>cfdi:Comprobante</c>, los atributos y los nodos que comparten factura, pago, documento y
/// traslado (relacionados, emisor, receptor, conceptos e impuestos), en el orden del esquema.
/// </summary>
public abstract class XmlBuilderBase
{
    /// <summary>
    /// Every element made by CrearElemento uses this namespace with the cfdi prefix.
    /// </summary>
    protected const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
    private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";
    private const string UbicacionCfdi = "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd";

    /// <summary>Documento con la declaración XML y la raíz Comprobante Version 4.0.</summary>
    protected static (XmlDocument Doc, XmlElement Root) CrearDocumentoBase()
    {
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
        var root = doc.CreateElement("cfdi", "Comprobante", NsCfdi);
        // The xsi prefix is declared by hand so that the schemaLocation attribute below, set in
        // that namespace, is written as xsi:schemaLocation.
        root.SetAttribute("xmlns:xsi", NsXsi);
        root.SetAttribute("schemaLocation", NsXsi, UbicacionCfdi);
        // Only Version is set here; the derived builders add the remaining Comprobante attributes.
        root.SetAttribute("Version", "4.0");
        doc.AppendChild(root);
        return (doc, root);
    }

    protected static XmlElement CrearElemento(XmlDocument doc, string nombreLocal)
        => doc.CreateElement("cfdi", nombreLocal, NsCfdi);

    /// <summary>Escribe el atributo aunque venga vacío: el esquema y las reglas lo reportan.</summary>
    protected static void SetRequerido(XmlElement el, string atributo, string valor)
        => el.SetAttribute(atributo, valor ?? string.Empty);

    /// <summary>Escribe el atributo solo si trae texto.</summary>
    protected static void SetOpcional(XmlElement el, string atributo, string? valor)
    {
        // Null, empty and whitespace-only values all count as absent.
        if (!string.IsNullOrWhiteSpace(valor))
        {
            el.SetAttribute(atributo, valor);
        }
    }

    /// <summary>
    /// Declara el prefijo del complemento en la raíz y añade su esquema a
    /// <c>xsi:schemaLocation</c>.
    /// </summary>
    protected static void AgregarNamespaceComplemento(XmlElement raiz, string prefijo, string ns, string ubicacionXsd)
    {
        raiz.SetAttribute("xmlns:" + prefijo, ns);
        // GetAttribute returns the current location list and the new namespace and XSD pair is
        // appended after it, so each call adds one more pair.
        var actual = raiz.GetAttribute("schemaLocation", NsXsi);
        raiz.SetAttribute("schemaLocation", NsXsi, actual + " " + ns + " " + ubicacionXsd);
    }

    /// <summary>
    /// Un nodo CfdiRelacionados por tipo de relación; un UUID sin tipo propio toma
    /// <paramref name="tipoRelacion"/>. Sin UUIDs no escribe nada.
    /// </summary>
    protected static void EscribirCfdiRelacionados(XmlElement raiz, string? tipoRelacion, IReadOnlyList<UuidRelacionadoDto>? relacionados)
    {
        if (relacionados is null || relacionados.Count == 0)
        {
            return;
        }

        var doc = raiz.OwnerDocument!;
        // Example: UUID A with 04, B blank and C with 04, with tipoRelacion 01, give two nodes in
        // first-appearance order: 04 holding A and C, then 01 holding B. If both type values are
        // blank, the key is an empty string.
        var grupos = relacionados.GroupBy(r => string.IsNullOrWhiteSpace(r.TipoRelacion) ? tipoRelacion ?? string.Empty : r.TipoRelacion);
        foreach (var grupo in grupos)
        {
            var nodo = CrearElemento(doc, "CfdiRelacionados");
            SetRequerido(nodo, "TipoRelacion", grupo.Key);
            foreach (var r in grupo)
            {
                var rel = CrearElemento(doc, "CfdiRelacionado");
                SetRequerido(rel, "UUID", r.Uuid);
                nodo.AppendChild(rel);
            }
            raiz.AppendChild(nodo);
        }
    }

    protected static void EscribirEmisor(XmlElement raiz, EmisorDto emisor)
    {
        var el = CrearElemento(raiz.OwnerDocument!, "Emisor");
        SetRequerido(el, "Rfc", emisor.Rfc);
        SetRequerido(el, "Nombre", emisor.Nombre);
        SetRequerido(el, "RegimenFiscal", emisor.RegimenFiscal);
        raiz.AppendChild(el);
    }

    protected static void EscribirReceptor(XmlElement raiz, ReceptorDto receptor, string usoCfdi)
    {
        var el = CrearElemento(raiz.OwnerDocument!, "Receptor");
        SetRequerido(el, "Rfc", receptor.Rfc);
        SetRequerido(el, "Nombre", receptor.Nombre);
        SetRequerido(el, "DomicilioFiscalReceptor", receptor.DomicilioFiscalReceptor);
        SetOpcional(el, "ResidenciaFiscal", receptor.ResidenciaFiscal);
        SetOpcional(el, "NumRegIdTrib", receptor.NumRegIdTrib);
        SetRequerido(el, "RegimenFiscalReceptor", receptor.RegimenFiscalReceptor);
        // UsoCFDI comes from the caller rather than from the receptor data.
        SetRequerido(el, "UsoCFDI", usoCfdi);
        raiz.AppendChild(el);
    }

    /// <summary>
    /// Conceptos con sus impuestos (solo con ObjetoImp 02), a cuenta de terceros y cuenta predial,
    /// en el orden del esquema.
    /// </summary>
    protected static void EscribirConceptos(XmlElement raiz, IReadOnlyList<ConceptoDto> conceptos)
    {
        var doc = raiz.OwnerDocument!;
        var nodo = CrearElemento(doc, "Conceptos");
        foreach (var c in conceptos)
        {
            var el = CrearElemento(doc, "Concepto");
            SetRequerido(el, "ClaveProdServ", c.ClaveProdServ);
            SetOpcional(el, "NoIdentificacion", c.NumeroIdentificacion);
            // Cantidad and ValorUnitario always carry six decimals (2 becomes "2.000000"), while
            // Importe and Descuento carry two.
            SetRequerido(el, "Cantidad", FormatosSat.Decimal(c.Cantidad, 6));
            SetRequerido(el, "ClaveUnidad", c.ClaveUnidad);
            SetOpcional(el, "Unidad", c.Unidad);
            SetRequerido(el, "Descripcion", c.Descripcion);
            SetRequerido(el, "ValorUnitario", FormatosSat.Decimal(c.ValorUnitario, 6));
            SetRequerido(el, "Importe", FormatosSat.Monto(c.Importe));
            // A zero or negative discount writes no Descuento attribute.
            if (c.Descuento > 0m)
            {
                SetRequerido(el, "Descuento", FormatosSat.Monto(c.Descuento));
            }
            SetRequerido(el, "ObjetoImp", c.ObjetoImp);

            // Taxes listed on a concept whose ObjetoImp is not 02 are not written, and with both
            // lists empty no Impuestos node appears.
            if (c.ObjetoImp == "02" && (c.ImpuestosTrasladados.Count > 0 || c.ImpuestosRetenidos.Count > 0))
            {
                var imp = CrearElemento(doc, "Impuestos");
                if (c.ImpuestosTrasladados.Count > 0)
                {
                    // Concept taxes pass conBase true, so each one carries Base and TipoFactor
                    // and, when not exempt, TasaOCuota and Importe.
                    imp.AppendChild(CrearListaImpuestos(doc, "Traslados", "Traslado", c.ImpuestosTrasladados, conBase: true));
                }
                if (c.ImpuestosRetenidos.Count > 0)
                {
                    imp.AppendChild(CrearListaImpuestos(doc, "Retenciones", "Retencion", c.ImpuestosRetenidos, conBase: true));
                }
                el.AppendChild(imp);
            }

            // A null AcuentaTerceros writes no node; when present, its four attributes are written
            // even if they are empty.
            if (c.AcuentaTerceros is { } t)
            {
                var terceros = CrearElemento(doc, "ACuentaTerceros");
                SetRequerido(terceros, "RfcACuentaTerceros", t.Rfc);
                SetRequerido(terceros, "NombreACuentaTerceros", t.Nombre);
                SetRequerido(terceros, "RegimenFiscalACuentaTerceros", t.RegimenFiscal);
                SetRequerido(terceros, "DomicilioFiscalACuentaTerceros", t.DomicilioFiscal);
                el.AppendChild(terceros);
            }

            // A whitespace-only predial account is skipped just like a null one.
            if (!string.IsNullOrWhiteSpace(c.CuentaPredial))
            {
                var predial = CrearElemento(doc, "CuentaPredial");
                SetRequerido(predial, "NumeroCuenta", c.CuentaPredial!);
                el.AppendChild(predial);
            }

            nodo.AppendChild(el);
        }
        // The Conceptos node is appended even when the list is empty.
        raiz.AppendChild(nodo);
    }

    /// <summary>
    /// Impuestos del comprobante: Retenciones (solo Impuesto e Importe) antes que Traslados.
    /// TotalImpuestosTrasladados se omite cuando todos los traslados son exentos.
    /// </summary>
    protected static void EscribirImpuestosComprobante(XmlElement raiz, ImpuestosComprobanteDto impuestos)
    {
        if (impuestos is null || (impuestos.Trasladados.Count == 0 && impuestos.Retenidos.Count == 0))
        {
            return;
        }

        var doc = raiz.OwnerDocument!;
        var el = CrearElemento(doc, "Impuestos");
        if (impuestos.Retenidos.Count > 0)
        {
            // Totals are taken from the DTO as given; nothing here sums the lists.
            SetRequerido(el, "TotalImpuestosRetenidos", FormatosSat.Monto(impuestos.TotalImpuestosRetenidos));
        }
        // Example: a single Exento IVA transfer leaves the total out; add one Tasa transfer and
        // the total is written.
        if (impuestos.Trasladados.Any(t => !EsExento(t.TipoFactor)))
        {
            SetRequerido(el, "TotalImpuestosTrasladados", FormatosSat.Monto(impuestos.TotalImpuestosTrasladados));
        }
        if (impuestos.Retenidos.Count > 0)
        {
            // Retentions go before transfers here, the reverse of the order used inside a concept.
            el.AppendChild(CrearListaImpuestos(doc, "Retenciones", "Retencion", impuestos.Retenidos, conBase: false));
        }
        if (impuestos.Trasladados.Count > 0)
        {
            el.AppendChild(CrearListaImpuestos(doc, "Traslados", "Traslado", impuestos.Trasladados, conBase: true));
        }
        raiz.AppendChild(el);
    }

    /// <summary>
    /// Lista de traslados o retenciones. Una retención del comprobante lleva solo Impuesto e
    /// Importe (<paramref name="conBase"/> false); un exento no lleva TasaOCuota ni Importe.
    /// </summary>
    private static XmlElement CrearListaImpuestos(XmlDocument doc, string lista, string elemento, IReadOnlyList<ImpuestoDto> impuestos, bool conBase)
    {
        var nodo = CrearElemento(doc, lista);
        foreach (var i in impuestos)
        {
            var el = CrearElemento(doc, elemento);
            if (conBase)
            {
                SetRequerido(el, "Base", FormatosSat.Monto(i.Base));
            }
            SetRequerido(el, "Impuesto", i.Clave);
            if (conBase)
            {
                SetRequerido(el, "TipoFactor", i.TipoFactor);
                // A non-exempt tax with a null TasaOCuota gets no TasaOCuota attribute.
                if (!EsExento(i.TipoFactor) && i.TasaOCuota is { } tasa)
                {
                    SetRequerido(el, "TasaOCuota", FormatosSat.Tasa(tasa));
                }
            }
            // Trace: conBase true with Exento writes neither TasaOCuota nor Importe; conBase false
            // writes Importe even for an exempt tax.
            if (!EsExento(i.TipoFactor) || !conBase)
            {
                SetRequerido(el, "Importe", FormatosSat.Monto(i.Importe));
            }
            nodo.AppendChild(el);
        }
        return nodo;
    }

    /// <summary>
    /// The comparison ignores case, so EXENTO also counts; a null factor is not exempt.
    /// </summary>
    private static bool EsExento(string? tipoFactor)
        => string.Equals(tipoFactor, "Exento", StringComparison.OrdinalIgnoreCase);
}
