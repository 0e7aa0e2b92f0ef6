/*
 * Drives cancellation end to end through the CLI. Each test clones a seeded factura under a random
 * folio and stamps it with the compact token "F,folio". It then cancels the folio and runs the
 * cancelacion verbs, checking exit codes and the estado column of cfdi_cancelacion_seguimiento.
 * The estado moves only when "cancelacion ciclo --forzar" runs, so each change, such as a
 * receiver's answer, is followed by a forced cycle before it is checked.
 */
namespace Cfdi.Tests.Cli;

/// <summary>
/// <c>cfdi cancelar</c> and the <c>cfdi cancelacion</c> verbs. The issuer is put in production for
/// these runs: the code keeps acuses and tracks cancellations only there (both PAC endpoints are the
/// stand-in).
/// </summary>
public class CancelacionTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test starts with all issuers in production and
    /// ends with them out again. LeerAsync runs any SQL through ExecuteScalarAsync, so the UPDATE
    /// works and its null result is dropped.
    /// </summary>
    public Task InitializeAsync() => CliEnPrueba.LeerAsync("UPDATE nombres_comerciales SET en_produccion = true");

    public Task DisposeAsync() => CliEnPrueba.LeerAsync("UPDATE nombres_comerciales SET en_produccion = false");

    /// <summary>
    /// A stamped copy of a seeded factura: 1001 (an ingreso of 29,870.00 to XIA190128J61) waits on the
    /// receiver's acceptance, 1003 (an export to XEXX010101000) is cancelled at once.
    /// </summary>
    private static async Task<int> TimbradaAsync(int origen)
    {
        var folio = await CliEnPrueba.ClonarFacturaAsync(origen);
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync($"F,{folio}")).Codigo);
        return folio;
    }

    /// <summary>
    /// Yields null when the folio has no tracking row yet, which the first test relies on right
    /// after "cancelar".
    /// </summary>
    private static async Task<string?> EstadoSeguimientoAsync(int folio)
        => (string?)await CliEnPrueba.LeerAsync($"SELECT estado FROM cfdi_cancelacion_seguimiento WHERE tipo = 'F' AND folio = {folio}");

    [Fact]
    public async Task Cancelar_guarda_el_acuse_y_el_ciclo_la_confirma_con_el_SAT()
    {
        var folio = await TimbradaAsync(1003);

        // The cancelar verb exits with 10 and, as the next line checks, creates no tracking row
        // for the folio.
        Assert.Equal(10, (await CliEnPrueba.CorrerAsync("cancelar", "factura", folio.ToString(), "--usuario", "7", "--motivo", "01")).Codigo);
        Assert.Null(await EstadoSeguimientoAsync(folio));

        // The compact token "XF,folio,7" cancels factura folio as user 7. Folio 1003 needs no
        // acceptance, so this exits 0, marks facturas_cfdi.cancelada and opens tracking as
        // SOLICITADA.
        var (codigo, salida, _) = await CliEnPrueba.CorrerAsync($"XF,{folio},7");
        Assert.Equal(0, codigo);
        Assert.Contains("CANCELACION OK", salida);
        Assert.Equal(true, await CliEnPrueba.LeerAsync($"SELECT cancelada FROM facturas_cfdi WHERE factura = {folio}"));
        Assert.Equal("SOLICITADA", await EstadoSeguimientoAsync(folio));

        (codigo, salida, _) = await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");
        // The cycle asks the SAT query URL, which points at the local server, and moves the
        // request from SOLICITADA to CONFIRMADA.
        Assert.Equal(0, codigo);
        Assert.Contains("CICLO OK — revisados", salida);
        Assert.Equal("CONFIRMADA", await EstadoSeguimientoAsync(folio));
    }

    [Fact]
    public async Task Una_cancelacion_no_aceptada_deja_su_volcado_sin_secretos()
    {
        var folio = await TimbradaAsync(1001);
        // A PAC that never stamped this UUID answers that it doesn't know it.
        await using (await CliEnPrueba.OtroPacAsync("EndpointProduccion"))
        {
            // The second server has its own empty state, so it doesn't know this UUID and the
            // cancel exits with 30. The production endpoint is restored when the block ends.
            Assert.Equal(30, (await CliEnPrueba.CorrerAsync($"XF,{folio},7")).Codigo);
        }

        var uuid = (string)(await CliEnPrueba.LeerAsync($"SELECT fiscal FROM facturas_cfdi WHERE factura = {folio}"))!;
        // Assert.Single expects exactly one dump for this UUID; the UUID is unique to the random
        // folio, so earlier runs don't add matches.
        var volcado = File.ReadAllText(Assert.Single(Directory.EnumerateFiles(
            Environment.GetEnvironmentVariable("CFDI_Pac__Edicom__DirectorioVolcadoCancelacion")!, $"cancel-{uuid}-*.txt")));
        Assert.Contains("[redactado]", volcado);
        // The PAC password configured for the run must not appear in the dump, only the redaction
        // marker.
        Assert.DoesNotContain("PacPrueba2026", volcado);
    }

    [Fact]
    public async Task Un_segundo_ciclo_dentro_del_intervalo_no_corre_y_traslado_no_se_sigue()
    {
        var folio = await TimbradaAsync(1001);
        // Setting the ERP invoice to Cancelada without any tracking row is what the cycle adopts,
        // giving "adoptados 1".
        await CliEnPrueba.LeerAsync($"UPDATE facturas_clientes SET estado_actual = 'Cancelada' WHERE factura = {folio}");

        var (codigo, salida, _) = await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");
        Assert.Equal(0, codigo);
        Assert.Contains("adoptados 1", salida);
        // Without --forzar, a cycle started right after the previous one exits with 44.
        Assert.Equal(44, (await CliEnPrueba.CorrerAsync("cancelacion", "ciclo")).Codigo);

        // Confirming traslado 4001 also ends with 44.
        Assert.Equal(44, (await CliEnPrueba.CorrerAsync("cancelacion", "confirmar", "traslado", "4001", "--usuario", "7")).Codigo);
    }

    [Fact]
    public async Task Con_aceptacion_espera_en_proceso_y_aceptada_confirmar_trae_el_acuse()
    {
        var folio = await TimbradaAsync(1001);
        var (codigo, _, error) = await CliEnPrueba.CorrerAsync($"XF,{folio},7");
        // Factura 1001 waits on the receiver, so the cancel exits with 43 and reports on stderr,
        // not stdout.
        Assert.Equal(43, codigo);
        Assert.Contains("CANCELACION EN PROCESO", error);
        await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");
        Assert.Equal("EN_PROCESO", await EstadoSeguimientoAsync(folio));

        // Posts "acepta" for this folio's UUID to the local server; the next forced cycle then
        // sees CONFIRMABLE.
        await CliEnPrueba.ResponderReceptorAsync(folio, "acepta");
        await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");
        Assert.Equal("CONFIRMABLE", await EstadoSeguimientoAsync(folio));

        (codigo, _, error) = await CliEnPrueba.CorrerAsync("cancelacion", "confirmar", "factura", folio.ToString(), "--usuario", "7");

        // Passing stderr as the message shows the CLI's error text if the exit code isn't 0.
        Assert.True(codigo == 0, error);
        Assert.Equal("CONFIRMADA", await EstadoSeguimientoAsync(folio));
        Assert.Equal(true, await CliEnPrueba.LeerAsync($"SELECT acuse_persistido FROM cfdi_cancelacion_seguimiento WHERE tipo = 'F' AND folio = {folio}"));
        Assert.Equal(true, await CliEnPrueba.LeerAsync($"SELECT cancelada FROM facturas_cfdi WHERE factura = {folio}"));
    }

    [Fact]
    public async Task Rechazada_por_el_receptor_resolicitar_la_vuelve_a_pedir()
    {
        var folio = await TimbradaAsync(1001);
        Assert.Equal(43, (await CliEnPrueba.CorrerAsync($"XF,{folio},7")).Codigo);
        await CliEnPrueba.ResponderReceptorAsync(folio, "rechaza");
        await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");
        Assert.Equal("RECHAZADA", await EstadoSeguimientoAsync(folio));

        // Motivo 02 is given on the new request; after one forced cycle the folio is back to
        // EN_PROCESO.
        var (codigo, _, error) = await CliEnPrueba.CorrerAsync("cancelacion", "resolicitar", "factura", folio.ToString(), "--usuario", "7", "--motivo", "02");

        Assert.True(codigo == 0, error);
        await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");
        Assert.Equal("EN_PROCESO", await EstadoSeguimientoAsync(folio));
    }

    [Fact]
    public async Task Abandonar_exige_nota_y_con_ella_abandona()
    {
        var folio = await TimbradaAsync(1001);
        await CliEnPrueba.LeerAsync($"UPDATE facturas_clientes SET estado_actual = 'Cancelada' WHERE factura = {folio}");
        await CliEnPrueba.CorrerAsync("cancelacion", "ciclo", "--forzar");

        // A note made only of a space is refused with exit 2, and the folio stays open for the
        // next call.
        Assert.Equal(2, (await CliEnPrueba.CorrerAsync("cancelacion", "abandonar", "factura", folio.ToString(), "--usuario", "7", "--nota", " ")).Codigo);
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync("cancelacion", "abandonar", "factura", folio.ToString(), "--usuario", "7", "--nota", "el cliente no la acepta")).Codigo);
        Assert.Equal("ABANDONADA", await EstadoSeguimientoAsync(folio));
    }
}
