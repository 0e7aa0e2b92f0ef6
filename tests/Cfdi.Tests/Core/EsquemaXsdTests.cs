/*
 * Builds each kind of comprobante from DatosPrueba, seals it with a fresh test certificate and
 * runs the XSD rule over the signed document. One theory checks that all five kinds pass. One fact
 * removes a required attribute and checks that the rule fails and names it.
 */
using System.Xml;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Builders;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Rules.Comunes;
using Cfdi.Core.Sellado;

namespace Cfdi.Tests.Core;

public class EsquemaXsdTests
{
    public static TheoryData<string> Comprobantes => ["factura", "exportacion", "pago", "nota", "traslado"];

    private static XmlDocument Sellado(string tipo)
    {
        // Any name other than the four listed, "traslado" included, falls to the traslado builder.
        var xml = tipo switch
        {
            "factura" => new ConstructorXmlFactura().Construir(DatosPrueba.Factura()),
            "exportacion" => new ConstructorXmlFactura().Construir(DatosPrueba.FacturaExportacion()),
            "pago" => new ConstructorXmlPago().Construir(DatosPrueba.Pago()),
            "nota" => new ConstructorXmlDocumento().Construir(DatosPrueba.NotaCredito()),
            _ => new ConstructorXmlTraslado().Construir(DatosPrueba.Traslado()),
        };
        // Sellar works on the document in place, and its returned seal is discarded here.
        new SelladorNativo(new XsltCadenaOriginal()).Sellar(xml, DatosPrueba.Csd());
        return xml;
    }

    [Theory]
    [MemberData(nameof(Comprobantes))]
    public void Lo_que_construye_cada_constructor_valida_contra_los_xsd_del_sat(string tipo)
    {
        var resultado = new ReglaEsquemaXsd().Validar(new ContextoCfdi { Xml = Sellado(tipo) });

        Assert.True(resultado.Pasa, resultado.Mensaje);
    }

    [Fact]
    public void Un_comprobante_sin_un_atributo_requerido_no_valida()
    {
        var xml = Sellado("factura");
        // Removing the attribute after sealing must fail validation with a message that names it.
        xml.DocumentElement!.RemoveAttribute("LugarExpedicion");

        var resultado = new ReglaEsquemaXsd().Validar(new ContextoCfdi { Xml = xml });

        Assert.False(resultado.Pasa);
        Assert.Contains("LugarExpedicion", resultado.Mensaje);
    }
}
