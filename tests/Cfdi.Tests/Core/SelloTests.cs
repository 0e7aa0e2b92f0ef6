/*
 * Seals a factura with the generated certificate, then checks that the seal reports the expected
 * certificate number and that the seal rule verifies it. It then changes the Total attribute and
 * checks that verification fails, because the original string the seal covers has changed.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Builders;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Rules.Comunes;
using Cfdi.Core.Sellado;

namespace Cfdi.Tests.Core;

public class SelloTests
{
    [Fact]
    public void El_sello_nativo_verifica_y_deja_de_verificar_si_cambia_un_atributo()
    {
        var cadena = new XsltCadenaOriginal();
        var factura = DatosPrueba.Factura();
        var xml = new ConstructorXmlFactura().Construir(factura);

        var sello = new SelladorNativo(cadena).Sellar(xml, DatosPrueba.Csd());

        Assert.Equal(DatosPrueba.NoCertificado, sello.NoCertificado);
        var regla = new ReglaSelloValido(cadena);
        // The rule reads the signed document, so the context gets the sealed XML on top of the
        // factura data.
        var ctx = ContextoCfdi.ParaFactura(factura) with { Xml = xml };
        Assert.True(regla.AplicaA(ctx));
        Assert.True(regla.Validar(ctx).Pasa);

        // The edit happens after sealing, on the same document the context holds.
        xml.DocumentElement!.SetAttribute("Total", "117.00");
        Assert.False(regla.Validar(ctx).Pasa);
    }
}
