/*
 * Checks how FuentesConfig.Agregar layers configuration sources. appsettings.json comes first,
 * then an Arranque.dbf start file whose fields become BaseDatos:CadenaConexion, with CFDI_
 * environment variables above both. ArchivoArranque writes that start file byte by byte. The tests
 * set process variables and clear them in finally blocks.
 */
using System.Text;
using Cfdi.Cli.Cli;
using Cfdi.Core.Arranque;
using Microsoft.Extensions.Configuration;

namespace Cfdi.Tests.Cli;

[Collection("Entorno")]
public class FuentesConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cfdi-cfg").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void El_archivo_de_arranque_gana_a_appsettings_y_las_variables_CFDI_a_ambos()
    {
        var appsettings = Path.Combine(_dir, "appsettings.json");
        File.WriteAllText(appsettings, """{ "BaseDatos": { "CadenaConexion": "de-appsettings", "TimeoutSegundos": 7 }, "Pac": { "Edicom": { "TimeoutSegundos": 11 } } }""");
        // The four fields compose the connection string checked below, replacing appsettings'
        // value; TimeoutSegundos 7 survives because the start file doesn't set it.
        var dbf = ArchivoArranque.Escribir(_dir, ("SERVIDOR", "10.0.0.5,1433"), ("BASEDATOS", "ERP"), ("USUARIO", "sa"), ("CONTRASENA", "secreta"));

        var cfg = new ConfigurationBuilder();
        IConfiguration c;
        // The variable must exist while Build reads the sources, so it's cleared only after Build.
        // Its 22 beats appsettings' 11.
        Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__TimeoutSegundos", "22");
        try
        {
            FuentesConfig.Agregar(cfg, appsettings, dbf);
            c = cfg.Build();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CFDI_Pac__Edicom__TimeoutSegundos", null);
        }

        Assert.Equal("Server=10.0.0.5,1433;Database=ERP;User Id=sa;Password=secreta", c["BaseDatos:CadenaConexion"]);
        Assert.Equal("7", c["BaseDatos:TimeoutSegundos"]);
        Assert.Equal("22", c["Pac:Edicom:TimeoutSegundos"]);
    }

    [Fact]
    public void Un_arranque_danado_detiene_salvo_que_la_conexion_venga_en_variables()
    {
        var dbf = Path.Combine(_dir, "Arranque.dbf");
        // Three bytes can't hold a valid header, so with no connection string in variables Agregar
        // throws.
        File.WriteAllBytes(dbf, [3, 1, 2]);
        var appsettings = Path.Combine(_dir, "appsettings.json");

        // appsettings.json is never written in this test, so a missing appsettings file doesn't
        // cause the throw by itself.
        Assert.Throws<ConfigArranqueInvalidaException>(() => FuentesConfig.Agregar(new ConfigurationBuilder(), appsettings, dbf));

        Environment.SetEnvironmentVariable("CFDI_BaseDatos__CadenaConexion", "Server=x");
        try
        {
            var cfg = new ConfigurationBuilder();
            FuentesConfig.Agregar(cfg, appsettings, dbf);
            // With the connection string in a variable, the damaged file no longer stops Agregar
            // and the variable's value is used.
            Assert.Equal("Server=x", cfg.Build()["BaseDatos:CadenaConexion"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CFDI_BaseDatos__CadenaConexion", null);
        }
    }
}

/// <summary>Escribe un Arranque.dbf (dBase III) de un registro con campos de carácter.</summary>
internal static class ArchivoArranque
{
    /// <summary>
    /// Writes a 32-byte header, one 32-byte descriptor per field, a terminator and a single record.
    /// For 4 fields, cabecera is 32+128+1 = 161 and registro is 1+40*4 = 161.
    /// </summary>
    internal static string Escribir(string dir, params (string Nombre, string Valor)[] campos)
    {
        const int largo = 40;
        var cabecera = 32 + 32 * campos.Length + 1;
        var registro = 1 + largo * campos.Length;
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((byte)3); w.Write(new byte[] { 126, 1, 1 });
        w.Write(1); w.Write((short)cabecera); w.Write((short)registro); w.Write(new byte[20]);
        foreach (var (nombre, _) in campos)
        {
            var n = new byte[11];
            // Names must fit in 11 ASCII bytes; shorter ones stay zero-padded.
            Encoding.ASCII.GetBytes(nombre).CopyTo(n, 0);
            w.Write(n); w.Write((byte)'C'); w.Write(new byte[4]); w.Write((byte)largo); w.Write(new byte[15]);
        }
        w.Write((byte)0x0D);
        // The byte counted by the 1 in registro, written ahead of the field values.
        w.Write((byte)' ');
        foreach (var (_, valor) in campos) w.Write(Encoding.ASCII.GetBytes(valor.PadRight(largo)));
        w.Write((byte)0x1A);
        var ruta = Path.Combine(dir, "Arranque.dbf");
        File.WriteAllBytes(ruta, ms.ToArray());
        return ruta;
    }
}
