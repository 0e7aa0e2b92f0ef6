/*
 * Runs four catalog rules over a factura from DatosPrueba with one value changed, each rule backed
 * by its own catalog class. For each rule it checks one accepted value and one rejected value.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Rules.Comunes;
using Cfdi.Core.Rules.Factura;

namespace Cfdi.Tests.Core;

public class ReglasCatalogoTests
{
    /// <summary>
    /// Wraps the factura in a context and reports only whether the rule passed.
    /// </summary>
    private static bool Pasa(IReglaSat regla, FacturaDto factura) =>
        regla.Validar(ContextoCfdi.ParaFactura(factura)).Pasa;

    [Fact]
    public void Forma_de_pago_del_catalogo()
    {
        var regla = new ReglaCatalogoFormaPago(new CatalogoFormaPago());
        Assert.True(Pasa(regla, DatosPrueba.Factura(formaPago: "03")));
        Assert.False(Pasa(regla, DatosPrueba.Factura(formaPago: "07")));
    }

    [Fact]
    public void Moneda_del_catalogo()
    {
        var regla = new ReglaCatalogoMoneda(new CatalogoMoneda());
        Assert.True(Pasa(regla, DatosPrueba.Factura(moneda: "USD")));
        Assert.False(Pasa(regla, DatosPrueba.Factura(moneda: "MXP")));
    }

    [Fact]
    public void Uso_cfdi_segun_el_regimen_del_receptor()
    {
        var regla = new ReglaUsoCfdiSegunRegimenReceptor(new CatalogoUsoCfdi());
        // The receptor's regime is fixed by DatosPrueba, so only the use code decides the outcome.
        Assert.True(Pasa(regla, DatosPrueba.Factura(usoCfdi: "G03")));
        Assert.False(Pasa(regla, DatosPrueba.Factura(usoCfdi: "D01")));
    }

    [Fact]
    public void Tasa_o_cuota_segun_el_impuesto()
    {
        var regla = new ReglaTasaOCuotaValidaPorImpuesto(new CatalogoTasaOCuota());
        var factura = DatosPrueba.Factura();
        Assert.True(Pasa(regla, factura));

        // Same tax and same factor type but a 0.15 rate instead of 0.16; it replaces only the
        // document-level taxes, while the concept keeps 0.16.
        var iva15 = new ImpuestoDto("002", "Tasa", 0.15m, 100.00m, 15.00m);
        Assert.False(Pasa(regla, factura with { Impuestos = new ImpuestosComprobanteDto(15.00m, 0m, [iva15], []) }));
    }
}
