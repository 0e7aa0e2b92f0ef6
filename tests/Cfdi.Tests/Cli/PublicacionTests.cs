/*
 * Runs the release verbs in process with their output discarded, checking only exit codes and the
 * files they write. gen-claves-update writes a key pair once. firmar-release then writes
 * manifest.signed.json holding the manifest text and its RSA signature. empaquetar-instalador
 * appends a zip payload holding cfdi.exe to a stub executable.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cfdi.Cli.Publicacion;
using Cfdi.Core.Estaciones;

namespace Cfdi.Tests.Cli;

public class PublicacionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cfdi-pub").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Adapts any verb taking args, stdout and stderr, sending both writers to TextWriter.Null.
    /// </summary>
    private static async Task<int> Correr(Func<string[], TextWriter, TextWriter, Task<int>> verbo, params string[] args)
        => await verbo(args, TextWriter.Null, TextWriter.Null);

    [Fact]
    public async Task El_manifiesto_firmado_se_verifica_con_la_llave_publica_y_la_llave_no_se_pisa()
    {
        Assert.Equal(0, await Correr(ManejadorRelease.EjecutarAsync, "gen-claves-update", "--carpeta", _dir));
        // A second run on the same folder exits with 2, which keeps the existing key pair.
        Assert.Equal(2, await Correr(ManejadorRelease.EjecutarAsync, "gen-claves-update", "--carpeta", _dir));

        var manifiesto = Path.Combine(_dir, "manifest.json");
        File.WriteAllText(manifiesto, """{ "version": "1.2.3", "sha256": "ab" }""");
        Assert.Equal(0, await Correr(ManejadorRelease.EjecutarAsync, "firmar-release", "--manifiesto", manifiesto));

        using var firmado = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "manifest.signed.json")));
        // The signature covers this exact string as UTF-8, checked with SHA-256 and PKCS#1 padding
        // against llave-publica.pem.
        var json = firmado.RootElement.GetProperty("manifest").GetString()!;
        var firma = Convert.FromBase64String(firmado.RootElement.GetProperty("firmaBase64").GetString()!);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(_dir, "llave-publica.pem")));
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(json), firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // One added trailing space makes verification fail.
        Assert.False(rsa.VerifyData(Encoding.UTF8.GetBytes(json + " "), firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public async Task El_instalador_es_el_stub_seguido_del_zip_con_cfdi_exe()
    {
        var stub = Path.Combine(_dir, "InstalarCFDI.exe");
        var cfdi = Path.Combine(_dir, "cfdi.exe");
        File.WriteAllBytes(stub, [0x4D, 0x5A, 1, 2, 3]);
        File.WriteAllBytes(cfdi, Encoding.ASCII.GetBytes("cfdi ejecutable"));

        Assert.Equal(0, await Correr(ManejadorEmpaquetarInstalador.EjecutarAsync,
            "empaquetar-instalador", "--base", stub, "--cfdi-exe", cfdi, "--cliente", "Acme", "--salida", _dir));

        // The output is named InstalarCFDI-{cliente}.exe inside --salida, here
        // InstalarCFDI-Acme.exe.
        var instalador = File.ReadAllBytes(Path.Combine(_dir, "InstalarCFDI-Acme.exe"));
        // The first 5 bytes are the stub unchanged; EmpaquetadorPayload.Extraer then finds the zip
        // after them.
        Assert.Equal(File.ReadAllBytes(stub), instalador.Take(5));
        using var zip = new ZipArchive(new MemoryStream(EmpaquetadorPayload.Extraer(instalador)!));
        using var entrada = new StreamReader(zip.GetEntry(GeneradorInstaladorStandalone.EntradaCfdiExe)!.Open());
        Assert.Equal("cfdi ejecutable", entrada.ReadToEnd());

        // With only --base given, the verb exits with 2.
        Assert.Equal(2, await Correr(ManejadorEmpaquetarInstalador.EjecutarAsync, "empaquetar-instalador", "--base", stub));
    }
}
