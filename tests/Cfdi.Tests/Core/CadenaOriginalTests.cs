/*
 * Builds a factura XML and a pago XML from the fixed test data and compares the original string
 * the XSLT produces against the exact expected text. That text begins and ends with "||" and joins
 * values with "|". Absent optional attributes are skipped without leaving empty fields.
 */
using Cfdi.Core.Builders;
using Cfdi.Core.CadenaOriginal;

namespace Cfdi.Tests.Core;

public class CadenaOriginalTests
{
    /// <summary>
    /// A shared run of emisor and receptor values that is the same in both comprobantes.
    /// </summary>
    private const string EmisorReceptor =
        "|EKU9003173C9|ESCUELA KEMPER URGATE|601|XIA190128J61|XENON INDUSTRIAL ARTICLES|76343|601";

    [Fact]
    public void Factura_en_el_orden_del_sat_sin_los_opcionales_ausentes()
    {
        var xml = new ConstructorXmlFactura().Construir(DatosPrueba.Factura());
        // Set by hand so that the string carries the certificate number, which the expected text
        // places right after the payment form.
        xml.DocumentElement!.SetAttribute("NoCertificado", DatosPrueba.NoCertificado);

        Assert.Equal(
            "||4.0|A|123|2026-01-15T10:00:00|01|30001000000500003416|100.00|MXN|116.00|I|01|PUE|42501" +
            EmisorReceptor + "|G03" +
            "|43211503|1.000000|H87|Pieza|Laptop|100.000000|100.00|02|100.00|002|Tasa|0.160000|16.00" +
            "|100.00|002|Tasa|0.160000|16.00|16.00||",
            new XsltCadenaOriginal().Generar(xml));
    }

    [Fact]
    public void Pago_con_su_complemento_pagos20()
    {
        var xml = new ConstructorXmlPago().Construir(DatosPrueba.Pago());
        xml.DocumentElement!.SetAttribute("NoCertificado", DatosPrueba.NoCertificado);

        // In the pago, the top-level amounts are a bare "0". The related document's base and tax
        // print as "100" and "16", while the payment-level totals keep two decimals.
        Assert.Equal(
            "||4.0|P|7|2026-01-20T12:00:00|30001000000500003416|0|XXX|0|P|01|42501" + EmisorReceptor + "|CP01" +
            "|84111506|1|ACT|Pago|0|0|01" +
            "|2.0|100.00|16.00|116.00|2026-01-20T12:00:00|03|MXN|1|116.00" +
            "|" + DatosPrueba.UuidOrigen + "|MXN|1|1|116.00|116.00|0.00|02|100|002|Tasa|0.160000|16" +
            "|100.00|002|Tasa|0.160000|16.00||",
            new XsltCadenaOriginal().Generar(xml));
    }
}
