/*
 * Runs the core's repositories, stamping ledger, cancellation tracking and cancellation lock
 * against the seeded ERP database, using a provider that BaseDatosErp builds anew for each test
 * instance. The reading tests depend on ids and amounts fixed by the seed. The writing tests pick
 * a random folio between 100,000 and int.MaxValue, so repeated runs against the same database
 * seldom meet a row left by an earlier run.
 */
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sellado;
using Cfdi.Core.Timbrado;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cfdi.Tests.Persistencia;

/// <summary>The core's repositories over the seeded ERP database (stubs/sqlserver).</summary>
public class RepositoriosErpTests
{
    private readonly IServiceProvider _sp = BaseDatosErp.Servicios();

    [Fact]
    public async Task Lee_los_comprobantes_sembrados_para_timbrar()
    {
        var factura = await _sp.GetRequiredService<IRepositorioFactura>().ObtenerAsync(1002);
        // With no discount, 10000 − 2066.67 withheld + 1600 transferred gives the 9533.33 total.
        Assert.Equal((10000m, 2066.67m, 9533.33m), (factura!.SubTotal, factura.Impuestos.TotalImpuestosRetenidos, factura.Total));
        var exportacion = await _sp.GetRequiredService<IRepositorioFactura>().ObtenerAsync(1003);
        Assert.Equal(("USD", "8471300100"), (exportacion!.Moneda, exportacion.ComercioExterior!.Mercancias[0].FraccionArancelaria));

        var pago = await _sp.GetRequiredService<IRepositorioPago>().ObtenerAsync(2001);
        var pagada = Assert.Single(pago!.Pagos[0].DocumentosRelacionados);
        // Payment 2001 settles invoice 1002 in full: ImpPagado equals that invoice's 9533.33
        // total, leaving 0 outstanding.
        Assert.Equal(("1002", 9533.33m, 0m), (pagada.Folio, pagada.ImpPagado, pagada.ImpSaldoInsoluto));

        var nota = await _sp.GetRequiredService<IRepositorioDocumento>().ObtenerAsync(3001);
        // Credit note: 348 is 300 plus 48, which is 16% of 300.
        Assert.Equal(("E", 300m, 348m), (nota!.TipoDeComprobante, nota.SubTotal, nota.Total));

        var traslado = await _sp.GetRequiredService<IRepositorioTraslado>().ObtenerAsync(4001);
        // XXX is the ISO 4217 code for no currency.
        Assert.Equal(("XXX", 2), (traslado!.Moneda, traslado.Conceptos.Count));
    }

    [Fact]
    public async Task Lee_la_empresa_con_su_csd_y_el_autochequeo_ve_la_base()
    {
        var empresa = await _sp.GetRequiredService<IProveedorConfiguracionEmpresa>().ObtenerAsync("EKU9003173C9");
        var csd = empresa.Certificado;
        using var certificado = CargadorCsd.Cargar(csd.CerBytes!, csd.KeyBytes!, csd.PasswordKey);
        // The seeded certificate carries the same serial that ServidorPacEnPrueba writes into its
        // generated CSD.
        Assert.Equal("30001000000500003416", CargadorCsd.ExtraerNoCertificadoSat(certificado));
        Assert.Equal(("EKU9003173C9", false), (empresa.Pac.Usuario, empresa.EnProduccion));

        var chequeo = await new AutoChequeoBd(_sp.GetRequiredService<IConexionTenant>()).VerificarAsync();
        Assert.True(chequeo.Ok, chequeo.Mensaje);
    }

    [Fact]
    public async Task El_ledger_da_el_folio_a_un_solo_reclamante_y_lo_lista_al_timbrarlo()
    {
        var ledger = _sp.GetRequiredService<ILedgerTimbrado>();
        var folio = Random.Shared.Next(100_000, int.MaxValue);
        // Four concurrent claims on one folio: exactly one must get Reclamado, and the other three
        // must see EnProceso with time still left on the winning claim.
        var reclamos = await Task.WhenAll(Enumerable.Range(0, 4)
            .Select(_ => ledger.ReclamarAsync(TipoComprobante.Traslado, folio, "EKU9003173C9")));
        Assert.Single(reclamos, r => r.Estado == EstadoReclamo.Reclamado);
        Assert.Equal(3, reclamos.Count(r => r.Estado == EstadoReclamo.EnProceso && r.SegundosRestantes > 0));

        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        Assert.False(await ledger.MarcarTimbradoAsync(TipoComprobante.Traslado, folio, uuid)); // no conflict
        Assert.Contains(new EntradaLedgerTimbrada(TipoComprobante.Traslado, folio, uuid, "EKU9003173C9"),
            await ledger.ListarTimbradosAsync().ToListAsync());
        // Once the folio is stamped, a new claim by the same RFC gets YaTimbrado instead of
        // Reclamado.
        Assert.Equal(EstadoReclamo.YaTimbrado, (await ledger.ReclamarAsync(TipoComprobante.Traslado, folio, "EKU9003173C9")).Estado);
    }

    [Fact]
    public async Task El_alta_del_seguimiento_de_cancelacion_da_sus_cuatro_desenlaces()
    {
        var repo = _sp.GetRequiredService<IRepositorioSeguimientoCancelacion>();
        var folio = Random.Shared.Next(100_000, int.MaxValue);
        var fila = new SeguimientoCancelacion(TipoComprobante.Factura, folio, Guid.NewGuid().ToString(), "EKU9003173C9",
            "XIA190128J61", 100m, EstadoSeguimientoCancelacion.Solicitada, OrigenSeguimiento.V2, "02", null, 1,
            DateTime.UtcNow, DateTime.UtcNow.AddHours(72), null, null, null, null, null, 0, 0, null, null, false, null);

        // The same row is sent again and again: the first insert gives AltaNueva and a repeat
        // gives Actualizada; after CerrarConfirmadaAsync closes it, a plain repeat gives
        // SinCambio, and only reabrir: true reopens it, reporting Confirmada as the earlier state.
        Assert.Equal(ResultadoUpsertSeguimiento.AltaNueva, (await repo.RegistrarSolicitudAsync(fila)).Resultado);
        Assert.Equal(ResultadoUpsertSeguimiento.Actualizada, (await repo.RegistrarSolicitudAsync(fila)).Resultado);
        Assert.True(await repo.CerrarConfirmadaAsync(TipoComprobante.Factura, folio, 1, true));
        Assert.Equal(ResultadoUpsertSeguimiento.SinCambio, (await repo.RegistrarSolicitudAsync(fila)).Resultado);
        var reabierta = await repo.RegistrarSolicitudAsync(fila, reabrir: true);
        Assert.Equal((ResultadoUpsertSeguimiento.Reabierta, EstadoSeguimientoCancelacion.Confirmada), (reabierta.Resultado, reabierta.EstadoAnterior));
    }

    [Fact]
    public async Task El_candado_del_ciclo_de_cancelacion_admite_un_solo_dueno()
    {
        var candado = new SqlCandadoCicloCancelacion(
            _sp.GetRequiredService<IConexionTenant>(), _sp.GetRequiredService<IOptions<OpcionesBaseDatos>>());
        // While the first handle is held, a second attempt on the same lock returns null;
        // disposing the handle frees it, so the third attempt succeeds.
        var primero = await candado.IntentarTomarAsync();
        Assert.NotNull(primero);
        Assert.Null(await candado.IntentarTomarAsync());

        await primero.DisposeAsync();
        var tercero = await candado.IntentarTomarAsync();
        Assert.NotNull(tercero);
        // Disposing this last handle leaves the lock free for other tests.
        await tercero.DisposeAsync();
    }
}
