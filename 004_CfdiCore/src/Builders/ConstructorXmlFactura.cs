/*
 * Turns a FacturaDto into a CFDI 4.0 invoice XmlDocument. Construir gets the base document and
 * root from the inherited CrearDocumentoBase and writes the root attributes. It then appends the
 * sections written by the inherited helpers: related CFDIs, issuer, receiver, concepts and taxes.
 * When the DTO carries foreign-trade data, EscribirComercioExterior adds the cce20 namespace to
 * the root and appends a Complemento holding a ComercioExterior 2.0 node, built with the Cce and
 * DomicilioCce helpers. Each call builds a new document in one pass, and the class keeps no state
 * between calls.
 */
using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>
/// Construye el XML de una factura CFDI 4.0 a partir de un <see cref="FacturaDto"/>.
/// </summary>
public sealed class ConstructorXmlFactura : XmlBuilderBase, IConstructorXmlFactura
{
    private const string NsCce20 = "http://www.sat.gob.mx/ComercioExterior20";
    private const string UrlXsdCce20 = "http://www.sat.gob.mx/sitio_internet/cfd/ComercioExterior20/ComercioExterior20.xsd";

    /// <summary>
    /// Throws ArgumentNullException for a null factura before any XML is created. Attributes are
    /// set in this order and appear in the output in the same order.
    /// </summary>
    public XmlDocument Construir(FacturaDto factura)
    {
        ArgumentNullException.ThrowIfNull(factura);

        var (documento, raiz) = CrearDocumentoBase();

        SetOpcional(raiz, "Serie", factura.Serie);
        SetRequerido(raiz, "Folio", factura.FolioExterno);
        SetRequerido(raiz, "Fecha", FormatosSat.Fecha(factura.Fecha));
        SetOpcional(raiz, "FormaPago", factura.FormaPago);
        SetOpcional(raiz, "CondicionesDePago", factura.CondicionesDePago);
        SetRequerido(raiz, "SubTotal", FormatosSat.Monto(factura.SubTotal));
        // Zero or negative discounts leave the Descuento attribute out entirely rather than
        // writing 0.00.
        if (factura.Descuento > 0m)
        {
            SetRequerido(raiz, "Descuento", FormatosSat.Monto(factura.Descuento));
        }

        SetRequerido(raiz, "Moneda", factura.Moneda);
        // TipoCambio is nullable and is written only when it has a value, so a null rate produces
        // no attribute.
        if (factura.TipoCambio is { } tc)
        {
            SetRequerido(raiz, "TipoCambio", FormatosSat.TipoCambio(tc));
        }

        SetRequerido(raiz, "Total", FormatosSat.Monto(factura.Total));
        SetRequerido(raiz, "TipoDeComprobante", factura.TipoDeComprobante);
        SetRequerido(raiz, "Exportacion", factura.Exportacion);
        SetRequerido(raiz, "MetodoPago", factura.MetodoPago);
        SetRequerido(raiz, "LugarExpedicion", factura.LugarExpedicion);
        SetOpcional(raiz, "Confirmacion", factura.Confirmacion);

        // The InformacionGlobal child is optional and, when present, is appended before any other
        // child element of the root.
        if (factura.InformacionGlobal is { } ig)
        {
            var infGlobal = CrearElemento(documento, "InformacionGlobal");
            SetRequerido(infGlobal, "Periodicidad", ig.Periodicidad);
            SetRequerido(infGlobal, "Meses", ig.Meses);
            // Invariant culture keeps the year text independent of the current thread culture.
            SetRequerido(infGlobal, "Año", ig.Año.ToString(System.Globalization.CultureInfo.InvariantCulture));
            raiz.AppendChild(infGlobal);
        }

        // The order of these calls is the order of the child elements under the root, so
        // reordering them reorders the document. The Complemento below is always appended after
        // the taxes.
        EscribirCfdiRelacionados(raiz, factura.TipoRelacion, factura.CfdiRelacionados);
        EscribirEmisor(raiz, factura.Emisor);
        EscribirReceptor(raiz, factura.Receptor, factura.UsoCFDI);
        EscribirConceptos(raiz, factura.Conceptos);
        EscribirImpuestosComprobante(raiz, factura.Impuestos);

        if (factura.ComercioExterior is { } cce)
        {
            EscribirComercioExterior(documento, raiz, cce);
        }

        return documento;
    }

    // ---------------- Complemento: Comercio Exterior 2.0 ----------------

    private static XmlElement Cce(XmlDocument doc, string local) =>
        doc.CreateElement("cce20", local, NsCce20);

    /// <summary>
    /// The Emisor, Receptor and Mercancias nodes are appended inside ComercioExterior in that
    /// order. The whole node is then wrapped in a Complemento element that goes at the end of the
    /// root.
    /// </summary>
    private static void EscribirComercioExterior(XmlDocument doc, XmlElement raiz, ComercioExteriorDto cce)
    {
        // Runs before any cce20 element is created and passes the prefix, namespace and schema URL
        // that the complement uses.
        AgregarNamespaceComplemento(raiz, "cce20", NsCce20, UrlXsdCce20);

        var complemento = CrearElemento(doc, "Complemento");
        var cceEl = Cce(doc, "ComercioExterior");
        // The complement version is fixed here and does not come from the DTO.
        SetRequerido(cceEl, "Version", "2.0");
        SetOpcional(cceEl, "MotivoTraslado", cce.MotivoTraslado);
        SetRequerido(cceEl, "ClaveDePedimento", cce.ClaveDePedimento);
        SetRequerido(cceEl, "CertificadoOrigen", cce.CertificadoOrigen.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetOpcional(cceEl, "NumCertificadoOrigen", cce.NumCertificadoOrigen);
        SetOpcional(cceEl, "NumeroExportadorConfiable", cce.NumeroExportadorConfiable);
        SetOpcional(cceEl, "Incoterm", cce.Incoterm);
        SetOpcional(cceEl, "Observaciones", cce.Observaciones);
        SetRequerido(cceEl, "TipoCambioUSD", FormatosSat.TipoCambio(cce.TipoCambioUSD));
        SetRequerido(cceEl, "TotalUSD", FormatosSat.Monto(cce.TotalUSD));

        var emisor = Cce(doc, "Emisor");
        SetOpcional(emisor, "Curp", cce.Emisor.Curp);
        // The issuer address is always written, while the receiver address below is written only
        // when it is not null.
        emisor.AppendChild(DomicilioCce(doc, cce.Emisor.Domicilio));
        cceEl.AppendChild(emisor);

        var receptor = Cce(doc, "Receptor");
        SetOpcional(receptor, "NumRegIdTrib", cce.Receptor.NumRegIdTrib);
        if (cce.Receptor.Domicilio is { } domRecep)
        {
            receptor.AppendChild(DomicilioCce(doc, domRecep));
        }

        cceEl.AppendChild(receptor);

        var mercancias = Cce(doc, "Mercancias");
        // An empty Mercancias list still produces an empty Mercancias element.
        foreach (var m in cce.Mercancias)
        {
            var mer = Cce(doc, "Mercancia");
            SetRequerido(mer, "NoIdentificacion", m.NoIdentificacion);
            SetOpcional(mer, "FraccionArancelaria", m.FraccionArancelaria);
            // CantidadAduana and ValorUnitarioAduana are nullable and are each written only when
            // set. The unit value is formatted with FormatosSat.Decimal and argument 4, not with
            // Monto.
            if (m.CantidadAduana is { } ca)
            {
                SetRequerido(mer, "CantidadAduana", FormatosSat.Monto(ca));
            }

            SetOpcional(mer, "UnidadAduana", m.UnidadAduana);
            if (m.ValorUnitarioAduana is { } vua)
            {
                SetRequerido(mer, "ValorUnitarioAduana", FormatosSat.Decimal(vua, 4));
            }

            SetRequerido(mer, "ValorDolares", FormatosSat.Monto(m.ValorDolares));

            // A null list writes nothing. Each entry becomes its own DescripcionesEspecificas
            // child of the current Mercancia.
            if (m.DescripcionesEspecificas is { } descripciones)
            {
                foreach (var d in descripciones)
                {
                    var de = Cce(doc, "DescripcionesEspecificas");
                    SetRequerido(de, "Marca", d.Marca);
                    SetOpcional(de, "Modelo", d.Modelo);
                    SetOpcional(de, "SubModelo", d.SubModelo);
                    SetOpcional(de, "NumeroSerie", d.NumeroSerie);
                    mer.AppendChild(de);
                }
            }

            mercancias.AppendChild(mer);
        }

        cceEl.AppendChild(mercancias);

        complemento.AppendChild(cceEl);
        raiz.AppendChild(complemento);
    }

    /// <summary>
    /// Builds a cce20 Domicilio element for both the issuer and the receiver. Calle, Estado, Pais
    /// and CodigoPostal go through SetRequerido, and the other fields go through SetOpcional.
    /// </summary>
    private static XmlElement DomicilioCce(XmlDocument doc, DomicilioCceDto d)
    {
        var dom = Cce(doc, "Domicilio");
        SetRequerido(dom, "Calle", d.Calle);
        SetOpcional(dom, "NumeroExterior", d.NumeroExterior);
        SetOpcional(dom, "NumeroInterior", d.NumeroInterior);
        SetOpcional(dom, "Colonia", d.Colonia);
        SetOpcional(dom, "Localidad", d.Localidad);
        SetOpcional(dom, "Referencia", d.Referencia);
        SetOpcional(dom, "Municipio", d.Municipio);
        SetRequerido(dom, "Estado", d.Estado);
        SetRequerido(dom, "Pais", d.Pais);
        SetRequerido(dom, "CodigoPostal", d.CodigoPostal);
        return dom;
    }
}
