/*
 * Builds broken states with real CLI runs, then checks that the recovery and diagnostico verbs
 * repair or report them. TimbradaSinGuardarAsync gets a folio stamped at the PAC with no
 * facturas_cfdi row. RechazadaAsync gets a folio the PAC refused. The tests then compare
 * facturas_cfdi, cfdi_timbrado_ledger and the recovery-pendientes, recovery-completados and
 * recovery-cuarentena folders under the store.
 */
namespace Cfdi.Tests.Cli;

/// <summary><c>cfdi recovery</c> and <c>cfdi diagnostico getuuid</c> on states made by real runs.</summary>
public class RecoveryTests
{
    private static Task<object?> Sql(string sql) => CliEnPrueba.LeerAsync(sql);

    /// <summary>Stamps a copy of factura 1001 whose fiscal row can't be written.</summary>
    private static async Task<int> TimbradaSinGuardarAsync()
    {
        var folio = await CliEnPrueba.ClonarFacturaAsync(1001);
        // Function and trigger names carry the folio, and the WHEN clause limits the failure to
        // this folio's insert, so other rows are written normally.
        await Sql($"""
            CREATE FUNCTION falla_{folio}() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'disco lleno'; END $$;
            CREATE TRIGGER falla_{folio} BEFORE INSERT ON facturas_cfdi FOR EACH ROW WHEN (NEW.factura = {folio}) EXECUTE FUNCTION falla_{folio}();
            """);
        // The stamping run exits with 44 when the fiscal insert fails.
        Assert.Equal(44, (await CliEnPrueba.CorrerAsync($"F,{folio}")).Codigo);
        // The trigger is dropped right away so that later recovery can insert the row.
        await Sql($"DROP TRIGGER falla_{folio} ON facturas_cfdi; DROP FUNCTION falla_{folio}();");
        return folio;
    }

    /// <summary>
    /// A copy of factura 1001 sealed, kept (ledger and disk) and sent to a PAC with other
    /// credentials, which refuses it: never stamped.
    /// </summary>
    private static async Task<int> RechazadaAsync()
    {
        var folio = await CliEnPrueba.ClonarFacturaAsync(1001);
        // The different password makes the second server refuse the stamp with 30; the test
        // endpoint is restored when the block ends.
        await using (await CliEnPrueba.OtroPacAsync("EndpointPruebas", "--ServidorPac:Contrasena=otra"))
        {
            Assert.Equal(30, (await CliEnPrueba.CorrerAsync($"F,{folio}")).Codigo);
        }
        return folio;
    }

    private static Task<object?> UuidFiscalAsync(int folio) => Sql($"SELECT fiscal FROM facturas_cfdi WHERE factura = {folio}");

    /// <summary>
    /// Matches files whose names carry _folio_ in any subfolder; a folder that doesn't exist yields
    /// no files instead of throwing.
    /// </summary>
    private static IEnumerable<string> Archivos(string carpeta, int folio)
        => Directory.Exists(Path.Combine(CliEnPrueba.Almacen, carpeta))
            ? Directory.EnumerateFiles(Path.Combine(CliEnPrueba.Almacen, carpeta), $"*_{folio}_*.json", SearchOption.AllDirectories)
            : [];

    [Fact]
    public async Task Scan_persiste_el_pendiente_desde_el_disco_y_manda_a_cuarentena_el_malformado()
    {
        var folio = await TimbradaSinGuardarAsync();
        // Uses the next folio and the current UTC month folder, so the unparseable file sits among
        // the pending ones yet is counted apart from the real one.
        var malformado = Path.Combine(CliEnPrueba.Almacen, "recovery-pendientes", DateTime.UtcNow.ToString("yyyy-MM"), $"x_EKU9003173C9_Factura_{folio + 1}_00000000.json");
        File.WriteAllText(malformado, "{ no es json");

        // --dry changes nothing: no fiscal row is written and the pending file stays.
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync("recovery", "scan", "--dry")).Codigo);
        Assert.Null(await UuidFiscalAsync(folio));
        Assert.Single(Archivos("recovery-pendientes", folio));

        // The real scan writes the fiscal row, moves the good file to recovery-completados and
        // sends the bad one to recovery-cuarentena.
        var (_, salida, _) = await CliEnPrueba.CorrerAsync("recovery", "scan");

        Assert.Contains("recuperados", salida);
        Assert.NotNull(await UuidFiscalAsync(folio));
        Assert.Single(Archivos("recovery-completados", folio));
        Assert.Single(Archivos("recovery-cuarentena", folio + 1));
    }

    [Fact]
    public async Task Backfill_baja_del_PAC_el_timbrado_sin_fila_fiscal()
    {
        var folio = await TimbradaSinGuardarAsync();

        var (_, salida, _) = await CliEnPrueba.CorrerAsync("recovery", "backfill");

        Assert.Contains("[backfill] Resumen", salida);
        // Backfill downloads the stamp from the PAC, so the fiscal UUID must equal the one in the
        // ledger.
        Assert.Equal(await Sql($"SELECT uuid FROM cfdi_timbrado_ledger WHERE tipo = 'F' AND folio = {folio}"), await UuidFiscalAsync(folio));
    }

    [Fact]
    public async Task Reconciliar_sana_con_getUUID_lo_que_el_PAC_timbro_y_sin_evidencia_no_toca_nada()
    {
        var timbrada = await CliEnPrueba.ClonarFacturaAsync(1001);
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync($"F,{timbrada}")).Codigo);
        var nunca = await RechazadaAsync();
        // Both claims left to expire mid-flight, as a crashed stamping run leaves them.
        await Sql($"""
            UPDATE cfdi_timbrado_ledger SET estado = 'EN_PROCESO', uuid = NULL, lease_hasta = now() - interval '1 hour',
                   envio_iniciado = now() - interval '1 hour' WHERE tipo = 'F' AND folio IN ({timbrada}, {nunca});
            DELETE FROM facturas_cfdi WHERE factura = {timbrada};
            UPDATE nombres_comerciales SET en_produccion = true;
            """);
        // The variable is set here and cleared in finally; issuers go back out of production there
        // too.
        Environment.SetEnvironmentVariable("CFDI_PERMITIR_PRODUCCION", "1");
        try
        {
            // getUUID finds the stamped folio, so its expired claim becomes TIMBRADO.
            Assert.Equal(0, (await CliEnPrueba.CorrerAsync("recovery", "reconciliar", "f", timbrada.ToString())).Codigo);
            Assert.Equal("TIMBRADO", await Sql($"SELECT estado FROM cfdi_timbrado_ledger WHERE tipo = 'F' AND folio = {timbrada}"));

            // With no stamp at the PAC, the run exits with 41 and leaves the claim EN_PROCESO.
            Assert.Equal(41, (await CliEnPrueba.CorrerAsync("recovery", "reconciliar", "f", nunca.ToString())).Codigo);
            Assert.Equal("EN_PROCESO", await Sql($"SELECT estado FROM cfdi_timbrado_ledger WHERE tipo = 'F' AND folio = {nunca}"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CFDI_PERMITIR_PRODUCCION", null);
            await Sql("UPDATE nombres_comerciales SET en_produccion = false");
        }
    }

    [Fact]
    public async Task GetUuid_reconoce_lo_timbrado_y_distingue_lo_que_el_PAC_no_tiene_de_lo_que_no_se_puede_preguntar()
    {
        var timbrada = await CliEnPrueba.ClonarFacturaAsync(1001);
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync($"F,{timbrada}")).Codigo);
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync("diagnostico", "getuuid", "f", timbrada.ToString(), "--rfc", "EKU9003173C9", "--sandbox")).Codigo);

        var rechazada = await RechazadaAsync();
        // The PAC refused this folio, and getuuid exits with 44.
        Assert.Equal(44, (await CliEnPrueba.CorrerAsync("diagnostico", "getuuid", "f", rechazada.ToString(), "--rfc", "EKU9003173C9", "--sandbox")).Codigo);
        // Clones use folios 10000 to 99998, since Random.Shared.Next excludes 99999, so no clone
        // uses 999999; getuuid exits with 41.
        Assert.Equal(41, (await CliEnPrueba.CorrerAsync("diagnostico", "getuuid", "f", "999999", "--rfc", "EKU9003173C9", "--sandbox")).Codigo);
    }

    /// <summary>
    /// The rows are: no outcome given, --fallido together with --timbrado, a --timbrado value that
    /// isn't a UUID, and --fallido together with --en-proceso.
    /// </summary>
    [Theory]
    [InlineData("recovery", "resolver", "f", "1003")]
    [InlineData("recovery", "resolver", "f", "1003", "--fallido", "--timbrado", "5F89F643-5727-4670-BBC6-218CAEBD7BA9")]
    [InlineData("recovery", "resolver", "f", "1003", "--timbrado", "no-es-uuid")]
    [InlineData("recovery", "resolver", "f", "1003", "--fallido", "--en-proceso")]
    public async Task Resolver_rechaza_las_combinaciones_invalidas_con_2(params string[] args)
        => Assert.Equal(2, (await CliEnPrueba.CorrerAsync(args)).Codigo);
}
