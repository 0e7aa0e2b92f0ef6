/*
 * MarcaAplicacion writes a mark that an update to a version is being applied and judges it against
 * a clock and a lifetime. While the mark is fresh, Program.Main refuses another verb with exit 45.
 * Once the lifetime has passed, the mark no longer blocks and its file is deleted.
 */
using Cfdi.Cli.Actualizacion;

namespace Cfdi.Tests.Cli;

[Collection("Entorno")]
public class PuertaActualizacionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cfdi-upd").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Con_una_marca_de_aplicacion_fresca_otro_verbo_sale_con_45()
    {
        var anterior = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // RutaPorDefecto follows XDG_DATA_HOME, so the mark lands inside the temp folder, as the
        // assert below checks.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        try
        {
            new MarcaAplicacion(MarcaAplicacion.RutaPorDefecto(), () => DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5)).Escribir("9.9.9");
            Assert.StartsWith(_dir, MarcaAplicacion.RutaPorDefecto());

            // Main runs the whole program, start gate included, and stops with 45 before running
            // "timbrar".
            Assert.Equal(45, await Cfdi.Cli.Program.Main(["timbrar", "f", "1"]));
            // The refused run left no flight record behind.
            Assert.Empty(Directory.EnumerateFiles(_dir, "*.lock", SearchOption.AllDirectories));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", anterior);
        }
    }

    [Fact]
    public void Una_marca_vencida_no_bloquea_y_se_retira()
    {
        var ruta = Path.Combine(_dir, "aplicando.json");
        var ahora = DateTimeOffset.UtcNow;
        new MarcaAplicacion(ruta, () => ahora, TimeSpan.FromMinutes(5)).Escribir("9.9.9");

        // At 4 of 5 minutes the mark for 9.9.9 still blocks a 1.0.0 run; at 6 minutes it doesn't,
        // and the check deletes the file.
        Assert.True(new MarcaAplicacion(ruta, () => ahora.AddMinutes(4), TimeSpan.FromMinutes(5)).AplicacionEnCurso("1.0.0"));
        Assert.False(new MarcaAplicacion(ruta, () => ahora.AddMinutes(6), TimeSpan.FromMinutes(5)).AplicacionEnCurso("1.0.0"));
        Assert.False(File.Exists(ruta));
    }
}
