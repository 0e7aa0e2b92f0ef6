/*
 * Runs the composite validator over a fixed mix of factura and pago rules. It checks that only the
 * applicable rules run and how severities roll up into TieneFatales, TieneErrores and
 * SoloAdvertencias. It also checks that a rule which throws is recorded as a fatal failure while
 * the other rules still run.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules;
using Cfdi.Core.Rules.Factura;
using Cfdi.Core.Rules.Pago;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cfdi.Tests.Core;

public class ValidadorCompuestoTests
{
    /// <summary>
    /// A null logger keeps the validator's logging out of the test output.
    /// </summary>
    private static ValidadorCompuesto Validador(params IReglaSat[] reglas)
        => new(reglas, NullLogger<ValidadorCompuesto>.Instance);

    /// <summary>
    /// Three factura rules and one pago rule; the context type decides which of them apply.
    /// </summary>
    private static readonly IReglaSat[] Reglas =
    [
        new ReglaTotalCuadra(), new ReglaCondicionesPagoSoloPpd(), new ReglaImpSaldoInsolutoCuadra(),
        new ReglaSubtotalCuadra(),
    ];

    [Fact]
    public void Factura_que_rompe_una_regla_fatal_y_una_advertencia_queda_con_fatales()
    {
        // A total of 120 no longer matches 100.00 plus 16.00, and payment conditions are set on a
        // PUE factura; the subtotal still adds up, so exactly two rules fail.
        var factura = DatosPrueba.Factura() with { Total = 120m, CondicionesDePago = "CONTADO" };

        var r = Validador(Reglas).Validar(ContextoCfdi.ParaFactura(factura));

        // Only the factura's rules ran: the pago rule does not apply to it.
        Assert.DoesNotContain(r.Resultados, x => x.CodigoRegla == "CFDI40-P-DR-009");
        // The codes are sorted, so the check does not depend on the order in which rules run.
        Assert.Equal(["CFDI40-F-CON-001", "CFDI40-F-SUM-001"], r.Fallas.Select(f => f.CodigoRegla).Order());
        Assert.True(r.TieneFatales);
        Assert.True(r.TieneErrores);
        Assert.False(r.SoloAdvertencias);
    }

    [Fact]
    public void Factura_con_solo_una_advertencia_no_tiene_errores()
    {
        var r = Validador(Reglas).Validar(ContextoCfdi.ParaFactura(DatosPrueba.Factura() with { CondicionesDePago = "CONTADO" }));

        // The payment-conditions failure on its own is a warning, and a warning does not count as
        // an error.
        Assert.Equal(NivelSeveridad.Advertencia, Assert.Single(r.Fallas).Severidad);
        Assert.False(r.TieneErrores);
        Assert.True(r.SoloAdvertencias);
    }

    [Fact]
    public void Pago_que_cuadra_pasa_y_una_regla_que_lanza_queda_como_fatal_sin_detener_las_demas()
    {
        var ok = Validador(Reglas).Validar(ContextoCfdi.ParaPago(DatosPrueba.Pago()));
        // For a pago only the pago rule applies, so a consistent pago gives exactly one result and
        // no failure.
        Assert.Equal("CFDI40-P-DR-009", Assert.Single(ok.Resultados).CodigoRegla);
        Assert.Empty(ok.Fallas);

        var pago = DatosPrueba.Pago();
        // An unpaid balance of 10 contradicts 116.00 previous balance minus 116.00 paid, which
        // should leave 0.
        var dr = pago.Pagos[0].DocumentosRelacionados[0] with { ImpSaldoInsoluto = 10m };
        var roto = pago with { Pagos = [pago.Pagos[0] with { DocumentosRelacionados = [dr] }] };
        var r = Validador([.. Reglas, new ReglaQueLanza()]).Validar(ContextoCfdi.ParaPago(roto));

        // There are two failures: the broken balance rule and the throwing rule, whose default
        // warning severity is overridden to fatal.
        Assert.Equal(2, r.Fallas.Count());
        Assert.Contains(r.Fallas, f => f.CodigoRegla == "CFDI40-P-DR-009" && f.Severidad == NivelSeveridad.Fatal);
        Assert.Equal(NivelSeveridad.Fatal, r.Fallas.Single(f => f.CodigoRegla == "ZZ-LANZA").Severidad);
    }

    /// <summary>
    /// Applies to every context and throws on validation, to exercise how the validator handles a
    /// rule that fails by exception.
    /// </summary>
    private sealed class ReglaQueLanza : IReglaSat
    {
        public string Codigo => "ZZ-LANZA";
        public string Descripcion => "";
        public CategoriaRegla Categoria => CategoriaRegla.Comun;
        public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Advertencia;
        public bool AplicaA(ContextoCfdi ctx) => true;
        public ResultadoRegla Validar(ContextoCfdi ctx) => throw new InvalidOperationException("rota");
    }
}
