/*
 * Feeds each arithmetic rule a context built from DatosPrueba or from a hand-made record. Each
 * rule gets one input just inside its tolerance and one just outside, and only the Pasa flag is
 * checked.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Rules.CartaPorte;
using Cfdi.Core.Rules.ComercioExterior;
using Cfdi.Core.Rules.Comunes;
using Cfdi.Core.Rules.Documento;
using Cfdi.Core.Rules.Factura;
using Cfdi.Core.Rules.Traslado;

namespace Cfdi.Tests.Core;

/// <summary>Tolerancias y totales de cada familia de reglas: el lado que pasa y el que falla.</summary>
public class ReglasAritmeticasTests
{
    [Theory]
    [InlineData(72 * 3600, true)]
    [InlineData(72 * 3600 + 1, false)]
    public void Comun_antiguedad_maxima_de_72_horas(int segundos, bool pasa)
    {
        // The rule takes the clock as a delegate, so "now" is the comprobante date plus the given
        // seconds: 259,200 seconds, exactly 72 hours, passes and one second more fails.
        var fecha = new DateTime(2026, 12, 10, 8, 0, 0);
        var regla = new ReglaAntiguedadMaxima(() => fecha.AddSeconds(segundos));
        Assert.Equal(pasa, regla.Validar(ContextoCfdi.ParaFactura(DatosPrueba.Factura() with { Fecha = fecha })).Pasa);
    }

    /// <summary>
    /// The factura's concepts and taxes add to 116.00, so 116.01 is one cent off and passes, while
    /// 116.02 is two cents off and fails.
    /// </summary>
    [Theory]
    [InlineData(116.01, true)]
    [InlineData(116.02, false)]
    public void Factura_total_cuadra_con_tolerancia_de_un_centavo(decimal total, bool pasa)
        => Assert.Equal(pasa, new ReglaTotalCuadra().Validar(ContextoCfdi.ParaFactura(DatosPrueba.Factura() with { Total = total })).Pasa);

    [Theory]
    [InlineData(116.01, true)]
    [InlineData(116.02, false)]
    public void Documento_nota_de_credito_no_excede_su_origen(decimal totalNc, bool pasa)
    {
        const string uuid = "0F6A1D3C-5B2E-4C7A-9E11-3D2B7A6C9F01";
        // The subtotal is derived from the total by dividing by 1.16, and the nota relates to its
        // origin through uuid.
        var nc = new DocumentoDto(301, "NC", "301", DateTime.Now, "E", "03", "PUE", "MXN", null, totalNc / 1.16m, totalNc,
            "42501", "01", DatosPrueba.Emisor, DatosPrueba.Receptor, [], null, [new UuidRelacionadoDto(uuid, "01")], "01");
        // The origin factura carries the same uuid as its stamped UUID, which is how the rule
        // finds the 116.00 it must not exceed: 116.01 passes within a cent and 116.02 fails.
        var ctx = ContextoCfdi.ParaDocumento(nc, [DatosPrueba.Factura() with { UuidTimbrado = uuid }], []);

        var regla = new ReglaTotalNCNoExcedeOrigen();
        // The rule must apply to a nota with a related origin; otherwise the pass checks below
        // would prove nothing.
        Assert.True(regla.AplicaA(ctx));
        Assert.Equal(pasa, regla.Validar(ctx).Pasa);
    }

    [Theory]
    [InlineData(3.03, true)]
    [InlineData(3.04, false)]
    public void Traslado_importe_es_cantidad_por_valor_unitario_redondeado(decimal importe, bool pasa)
    {
        // 3 × 1.005 = 3.015, which rounds to 3.02, so 3.03 is one cent off and passes while 3.04
        // is two cents off and fails.
        var concepto = new ConceptoDto("78101800", "H87", 3m, "FLETE", 1.005m, importe, 0m, "01", [], []);
        var ctx = ContextoCfdi.ParaTraslado(Traslado(concepto, null));
        Assert.Equal(pasa, new ReglaTrasladoConceptoImporteCuadra().Validar(ctx).Pasa);
    }

    [Theory]
    [InlineData(10.01, true)]
    [InlineData(10.02, false)]
    public void CartaPorte_peso_bruto_total_cuadra_con_las_mercancias(decimal pesoBruto, bool pasa)
    {
        MercanciaDto Mercancia(decimal kg) => new("43211503", "COMPUTADORAS", 1m, "H87", kg, "MXN", 100m);
        // The merchandise weights add up to 4.5 + 5.5 = 10.00 kg, so a declared gross weight of
        // 10.01 passes and 10.02 fails.
        var mercancias = new MercanciasDto(pesoBruto, "KGM", 2, [Mercancia(4.5m), Mercancia(5.5m)],
            new AutotransporteDto("TPAF01", "0123", new IdentificacionVehicularDto("C2", "ABC1234", 2020, 10m), new SegurosDto("SEGUROS", "123")));
        var cp = new CartaPorteDto("CCC12345-1234-1234-1234-123456789012", "No", 10m, [], mercancias, new FiguraTransporteDto([]));
        var ctx = ContextoCfdi.ParaTraslado(Traslado(null, cp));
        Assert.Equal(pasa, new ReglaCartaPortePesoBrutoCuadra().Validar(ctx).Pasa);
    }

    [Theory]
    [InlineData(0.01, true)]
    [InlineData(0.02, false)]
    public void ComercioExterior_total_usd_redondea_la_suma_una_sola_vez(decimal totalUsd, bool pasa)
    {
        MercanciaCceDto Mercancia(decimal usd) => new("1", "84713001", null, null, null, usd);
        // Each goods line is worth 0.005 USD. Summing first gives 0.01, while rounding each line
        // away from zero would give 0.02, so 0.01 passes and 0.02 fails.
        var cce = new ComercioExteriorDto("A1", 0, "", "", "FOB", "", 17m, totalUsd,
            new EmisorCceDto(null, new DomicilioCceDto("CALLE", null, null, null, null, null, "013", "HID", "MEX", "42501")),
            new ReceptorCceDto(null, null), [Mercancia(0.005m), Mercancia(0.005m)]);
        var ctx = ContextoCfdi.ParaFactura(DatosPrueba.Factura() with { ComercioExterior = cce });
        Assert.Equal(pasa, new ReglaTotalUsdSumaValorDolares().Validar(ctx).Pasa);
    }

    /// <summary>
    /// Builds a traslado with at most one concept and an optional carta porte, for rules that read
    /// either one.
    /// </summary>
    private static TrasladoDto Traslado(ConceptoDto? concepto, CartaPorteDto? cartaPorte)
        => new(401, "T", "401", DateTime.Now, "XXX", 0m, 0m, "42501", "01", DatosPrueba.Emisor, DatosPrueba.Receptor,
            concepto is null ? [] : [concepto], CartaPorte: cartaPorte);
}
