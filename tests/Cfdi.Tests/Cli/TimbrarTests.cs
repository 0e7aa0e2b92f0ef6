/*
 * Drives the stamping command end to end over the seeded database and checks what it leaves in the
 * ERP tables, in the on-disk store, in the stamping ledger and in the error table. Tests that
 * could collide first clone a seed factura into a fresh folio through CliEnPrueba. Each test then
 * runs the CLI and reads rows back with raw SQL. The exit code carries the outcome: 0 on success,
 * 10 for a broken rule, 30 for a PAC rejection, 42 on a repeat and 44 when saving fails after
 * stamping.
 */
namespace Cfdi.Tests.Cli;

/// <summary><c>cfdi timbrar</c> over the seed, against the PAC stand-in.</summary>
public class TimbrarTests
{
    /// <summary>
    /// Reads the ledger state for one document and turns a missing row into an empty string, so a
    /// test can assert that nothing was recorded; the values are interpolated straight into the
    /// SQL.
    /// </summary>
    private static async Task<string> EstadoLedgerAsync(string tipo, int folio)
        => (string?)await CliEnPrueba.LeerAsync($"SELECT estado FROM cfdi_timbrado_ledger WHERE tipo = '{tipo}' AND folio = {folio}") ?? "";

    [Fact]
    public async Task Factura_timbrada_queda_en_el_erp_en_disco_y_en_el_ledger_y_no_se_retimbra()
    {
        // Cloning gives this test its own folio, so the later repeat check and the ledger row
        // belong to it alone.
        var folio = await CliEnPrueba.ClonarFacturaAsync(1001);

        var (codigo, salida, _) = await CliEnPrueba.CorrerAsync("timbrar", "factura", folio.ToString());

        Assert.Equal(0, codigo);
        // The UUID is whatever follows "UUID=" on standard output.
        var uuid = salida.Split("UUID=")[1].Trim();
        Assert.Equal(uuid, await CliEnPrueba.LeerAsync($"SELECT fiscal FROM facturas_cfdi WHERE factura = {folio}"));
        // The QR's total carries no non-significant zeros: 29,870.00 is "29870".
        Assert.Contains("&tt=29870&", (string?)await CliEnPrueba.LeerAsync($"SELECT qr FROM facturas_cfdi WHERE factura = {folio}"));
        // The stamped XML is saved under its UUID in any subfolder below the store root.
        Assert.Single(Directory.EnumerateFiles(CliEnPrueba.Almacen, uuid + ".xml", SearchOption.AllDirectories));
        Assert.Equal("TIMBRADO", await EstadoLedgerAsync("F", folio));
        // A second run with the short "F,folio" form must be refused with 42 instead of stamping
        // again.
        Assert.Equal(42, (await CliEnPrueba.CorrerAsync($"F,{folio}")).Codigo);
    }

    [Fact]
    public async Task Pago_sobre_su_factura_timbrada()
    {
        // The pago needs its factura stamped first, but this exit code is not checked, so a 42
        // from an earlier run over the same seed folio does not break the test.
        await CliEnPrueba.CorrerAsync("F,1002");
        Assert.Equal(0, (await CliEnPrueba.CorrerAsync("P,2001")).Codigo);
        Assert.NotNull(await CliEnPrueba.LeerAsync("SELECT fiscal FROM documentos_cfdi WHERE documento = 2001"));
    }

    [Fact]
    public async Task Nota_de_credito_relacionada_a_su_factura()
    {
        await CliEnPrueba.CorrerAsync("F,1001");
        var (codigo, _, error) = await CliEnPrueba.CorrerAsync("D,3001");
        Assert.True(codigo == 0, error);
        Assert.NotNull(await CliEnPrueba.LeerAsync("SELECT fiscal FROM documentos_cfdi WHERE documento = 3001"));
    }

    [Fact]
    public async Task Traslado_en_sandbox()
    {
        // "t" is accepted as the traslado type, and the sandbox flag is reported on standard
        // error.
        var (codigo, _, error) = await CliEnPrueba.CorrerAsync("timbrar", "t", "4001", "--sandbox");
        Assert.Equal(0, codigo);
        Assert.Contains("ambiente=SANDBOX", error);
        Assert.NotNull(await CliEnPrueba.LeerAsync("SELECT fiscal FROM traslados_cfdi WHERE traslado = 4001"));
    }

    [Fact]
    public async Task Una_regla_rota_sale_con_10_con_su_mensaje_y_no_timbra()
    {
        // The second argument overrides the cloned row's forma_sat with a value that no catalog
        // holds.
        var folio = await CliEnPrueba.ClonarFacturaAsync(1001, """{"forma_sat": "ZZ"}""");

        var (codigo, _, error) = await CliEnPrueba.CorrerAsync("timbrar", "factura", folio.ToString());

        Assert.Equal(10, codigo);
        Assert.Contains("CFDI40-COM-CAT-001", error);
        Assert.Null(await CliEnPrueba.LeerAsync($"SELECT fiscal FROM facturas_cfdi WHERE factura = {folio}"));
        // An empty string means there is no ledger row at all, because the rule stopped the run
        // before any folio was reserved.
        Assert.Equal("", await EstadoLedgerAsync("F", folio));
    }

    [Fact]
    public async Task El_PAC_que_rechaza_sale_con_30_y_deja_el_folio_liberado()
    {
        var folio = await CliEnPrueba.ClonarFacturaAsync(1001);
        // The PAC switch lasts only for this using block; disposing it restores the normal
        // endpoint before other tests run.
        await using (await CliEnPrueba.OtroPacAsync("EndpointPruebas", "--ServidorPac:Contrasena=otra"))
        {
            var (codigo, _, error) = await CliEnPrueba.CorrerAsync("timbrar", "factura", folio.ToString());

            Assert.Equal(30, codigo);
            Assert.Contains("CodigoErrorPac=300", error);
            Assert.Equal("FALLIDO", await EstadoLedgerAsync("F", folio));
        }
    }

    [Fact]
    public async Task Un_guardado_que_falla_tras_timbrar_deja_el_pendiente_de_recovery_y_el_error()
    {
        var folio = await CliEnPrueba.ClonarFacturaAsync(1001);
        // The trigger fires only for this folio and is named after it, so other tests that insert
        // into facturas_cfdi are untouched; it makes the save fail after the PAC has already
        // stamped.
        await CliEnPrueba.LeerAsync($"""
            CREATE FUNCTION falla_guardado_{folio}() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'disco lleno'; END $$;
            CREATE TRIGGER falla_guardado_{folio} BEFORE INSERT ON facturas_cfdi FOR EACH ROW WHEN (NEW.factura = {folio})
                EXECUTE FUNCTION falla_guardado_{folio}();
            """);
        try
        {
            var (codigo, _, error) = await CliEnPrueba.CorrerAsync("timbrar", "factura", folio.ToString());

            Assert.True(codigo == 44, error);
            Assert.Contains("ya está timbrado ante el SAT", error);
            // The recovery file name carries the type and the folio, so the glob finds exactly
            // this run's pending item.
            Assert.Single(Directory.EnumerateFiles(Path.Combine(CliEnPrueba.Almacen, "recovery-pendientes"), $"*_Factura_{folio}_*.json", SearchOption.AllDirectories));
            Assert.Equal("Timbrado sin Guardar", ((string?)await CliEnPrueba.LeerAsync(
                $"SELECT clasificacion FROM errores_timbrado WHERE folio = {folio}"))?.Trim());
        }
        finally
        {
            // Dropping the trigger and function in finally keeps a failed assertion from leaving
            // them in the shared database.
            await CliEnPrueba.LeerAsync($"DROP TRIGGER falla_guardado_{folio} ON facturas_cfdi; DROP FUNCTION falla_guardado_{folio}();");
        }
    }
}
