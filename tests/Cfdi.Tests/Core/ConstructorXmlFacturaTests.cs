/*
 * Builds a factura with a zero discount and empty payment conditions, then walks the resulting DOM
 * through a namespace manager bound to the CFDI 4.0 namespace. It checks the root attributes,
 * which optional attributes are left out, the order of the child nodes, and the tax amounts at
 * concept level and document level.
 */
using System.Xml;
using Cfdi.Core.Builders;

namespace Cfdi.Tests.Core;

public class ConstructorXmlFacturaTests
{
    [Fact]
    public void Construye_el_comprobante_con_sus_nodos_en_el_orden_del_esquema()
    {
        var factura = DatosPrueba.Factura() with { Descuento = 0m, CondicionesDePago = "" };

        XmlDocument doc = new ConstructorXmlFactura().Construir(factura);

        // XPath needs the prefix mapped; without it the "cfdi:" steps in the selects below would
        // not resolve.
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/4");
        var raiz = doc.DocumentElement!;
        Assert.Equal("cfdi:Comprobante", raiz.Name);
        Assert.Equal("4.0", raiz.GetAttribute("Version"));
        Assert.Equal("116.00", raiz.GetAttribute("Total"));
        Assert.Equal("2026-01-15T10:00:00", raiz.GetAttribute("Fecha"));
        // Empty optional values and a zero discount leave their attributes out.
        Assert.False(raiz.HasAttribute("CondicionesDePago"));
        Assert.False(raiz.HasAttribute("Descuento"));
        Assert.False(raiz.HasAttribute("TipoCambio"));
        // Only element children are expected, in this order; any other node kind among them would
        // make the cast throw.
        Assert.Equal(["Emisor", "Receptor", "Conceptos", "Impuestos"], raiz.ChildNodes.Cast<XmlElement>().Select(e => e.LocalName));
        Assert.Equal("G03", raiz.SelectSingleNode("cfdi:Receptor/@UsoCFDI", ns)!.Value);

        var traslado = (XmlElement)raiz.SelectSingleNode("cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado", ns)!;
        Assert.Equal(("100.00", "0.160000", "16.00"),
            (traslado.GetAttribute("Base"), traslado.GetAttribute("TasaOCuota"), traslado.GetAttribute("Importe")));
        Assert.Equal("16.00", raiz.SelectSingleNode("cfdi:Impuestos/@TotalImpuestosTrasladados", ns)!.Value);
        // With no withheld taxes, their total attribute is left out instead of being written as
        // zero.
        Assert.Null(raiz.SelectSingleNode("cfdi:Impuestos/@TotalImpuestosRetenidos", ns));
    }
}
