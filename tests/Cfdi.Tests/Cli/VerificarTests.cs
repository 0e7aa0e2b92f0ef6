/*
 * Runs the verify command twice. Against the normal database it reports the Nombres_Comerciales
 * table and exits 0; after an environment variable points the connection at another database, it
 * must exit 10.
 */
namespace Cfdi.Tests.Cli;

public class VerificarTests
{
    [Fact]
    public async Task Verificar_lee_Nombres_Comerciales_y_sin_ella_sale_con_10()
    {
        var (codigo, salida, _) = await CliEnPrueba.CorrerAsync("verificar");
        Assert.Equal(0, codigo);
        Assert.Contains("Nombres_Comerciales presente", salida);

        // The variable is set process-wide, so it must be cleared in finally or later tests would
        // keep the wrong connection.
        Environment.SetEnvironmentVariable("CFDI_BaseDatos__CadenaConexion", "Server=127.0.0.1,55432;Database=postgres;User Id=cfdi;Password=cfdi");
        try
        {
            Assert.Equal(10, (await CliEnPrueba.CorrerAsync("verificar")).Codigo);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CFDI_BaseDatos__CadenaConexion", null);
        }
    }
}
