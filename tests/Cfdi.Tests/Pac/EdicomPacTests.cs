/*
 * Runs the registered IPac client and the SAT status query end to end against the in-process
 * PAC/SAT server from the ServidorPacEnPrueba class fixture, which xUnit creates once and shares
 * across all four tests. Each test seals its own document with its own folio (1, 2, 3), so the
 * tests share the server but not the CFDI they send. The tests cover stamping and the UUID lookup,
 * cancelling twice with the SAT status change, a SOAP fault with its code, and an HTTP 500 without
 * a fault.
 */
using Cfdi.Core.Pac;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sat;
using Cfdi.Core.Sellado;
using Microsoft.Extensions.DependencyInjection;
using static Cfdi.Tests.Pac.ServidorPacEnPrueba;

namespace Cfdi.Tests.Pac;

/// <summary>The PAC client and SAT's status query, as AddCfdiMotorEdicom registers them, against the stand-in.</summary>
public sealed class EdicomPacTests(ServidorPacEnPrueba servidor) : IClassFixture<ServidorPacEnPrueba>
{
    /// <summary>
    /// xUnit builds a new class instance per test, so this is resolved again each time from the
    /// shared fixture's provider.
    /// </summary>
    private readonly IPac _pac = servidor.Servicios.GetRequiredService<IPac>();

    [Fact]
    public async Task Timbra_el_xml_sellado_y_getUUID_reconoce_su_timbre()
    {
        byte[] sellado = servidor.Sellar(folio: 1);

        byte[] timbrado = await _pac.TimbrarAsync(sellado, Credenciales, esAmbientePruebas: true);

        string uuid = ExtractorTimbreFiscal.Extraer(timbrado).Uuid;
        // The lookup is given the sealed bytes sent to TimbrarAsync, not the stamped result, and
        // must return the UUID read from the returned stamp.
        Assert.Equal(uuid, await _pac.ConsultarUuidTimbradoAsync(sellado, Credenciales, esAmbientePruebas: true));
    }

    [Fact]
    public async Task Cancela_una_vez_y_el_SAT_pasa_de_Vigente_a_Cancelado()
    {
        string uuid = ExtractorTimbreFiscal.Extraer(
            await _pac.TimbrarAsync(servidor.Sellar(folio: 2), Credenciales, esAmbientePruebas: true)).Uuid;
        var sat = servidor.Servicios.GetRequiredService<IConsultaEstadoSat>();
        // 100m matches the Total="100.00" that Sellar writes into every document.
        Assert.Equal(EstadoSat.Vigente, (await sat.ConsultarAsync(Rfc, RfcReceptor, 100m, uuid)).Estado);

        using var csd = CargadorCsd.Cargar(servidor.Cer, servidor.Key, Contrasena);
        var solicitud = new SolicitudCancelacion(Rfc, uuid, "02", RfcReceptor: RfcReceptor, Total: 100m, Certificado: csd);
        ResultadoCancelacion primera = await _pac.CancelarAsync(solicitud, Credenciales);
        // The same request is sent twice; the second is expected to be accepted again, flagged
        // PreviamenteCancelado, rather than failing.
        ResultadoCancelacion segunda = await _pac.CancelarAsync(solicitud, Credenciales);

        Assert.True(primera.Aceptada && !primera.PreviamenteCancelado);
        Assert.True(segunda.Aceptada && segunda.PreviamenteCancelado);
        Assert.Equal(EstadoSat.Cancelado, (await sat.ConsultarAsync(Rfc, RfcReceptor, 100m, uuid)).Estado);
    }

    [Fact]
    public async Task Un_fault_del_PAC_llega_con_su_codigo()
    {
        var ex = await Assert.ThrowsAsync<ExcepcionPac>(() =>
            _pac.ConsultarUuidTimbradoAsync("<x/>"u8.ToArray(), Credenciales with { Contrasena = "otra" }, esAmbientePruebas: true));

        Assert.Equal("300", ex.CodigoErrorPac);
        Assert.False(ex.EsTransiente);
    }

    [Fact]
    public async Task Un_5xx_sin_fault_es_transitorio()
    {
        // The stand-in cannot write its state (a folder stands where its file goes): HTTP 500, no fault.
        string estado = Path.Combine(servidor.Directorio, "estado.json");
        // File.Delete does not throw when the file is absent, so this works whether or not an
        // earlier test has stamped.
        File.Delete(estado);
        Directory.CreateDirectory(estado);
        try
        {
            var ex = await Assert.ThrowsAsync<ExcepcionPac>(() =>
                _pac.TimbrarAsync(servidor.Sellar(folio: 3), Credenciales, esAmbientePruebas: true));

            Assert.True(ex.EsTransiente);
            Assert.Null(ex.CodigoErrorPac);
        }
        finally
        {
            // Removing the folder in finally lets later tests on the shared fixture stamp again.
            Directory.Delete(estado);
        }
    }
}
