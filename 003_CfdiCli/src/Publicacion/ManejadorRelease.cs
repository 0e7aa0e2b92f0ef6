using System.Text;

using System.Text.Json;

namespace Cfdi.Cli.Publicacion;

/// <summary>

/// Verbos de línea de comando de DESARROLLO/RELEASE del auto-update:

///   <c>cfdi gen-claves-update [--carpeta &lt;dir&gt;] [--force]</c> → deja en disco la llave

///       PRIVADA (para custodiarla offline) y la PÚBLICA (la que se embebe en Cfdi.Service).

///   <c>cfdi firmar-release --manifiesto &lt;ruta&gt; [--llave-privada &lt;pem&gt;] [--salida &lt;ruta&gt;]</c>

///       → escribe <c>manifest.signed.json</c> = <c>{manifest, firmaBase64}</c>, el envelope que

///       sube junto al release.

///

/// El binario los despacha SIN pasar por el host .NET ni el motor PAC. Son el brazo CLI de

/// <see cref="FirmadorRelease"/>.

/// </summary>

public static class ManejadorRelease

{

    public static readonly string[] Verbos = { "gen-claves-update", "firmar-release" };

    /// <summary>
    /// Release verbs are recognised only in the first position; EjecutarAsync relies on this and
    /// reads args[0] without checking.
    /// </summary>
    public static bool EsVerboDeRelease(string[] args) => args.Length > 0 && Array.IndexOf(Verbos, args[0]) >= 0;

    public static Task<int> EjecutarAsync(string[] args, TextWriter salida, TextWriter error)

        => args[0] switch

        {

            "gen-claves-update" => GenClavesAsync(args, salida, error),

            "firmar-release" => FirmarAsync(args, salida, error),

            _ => Task.FromResult(2),

        };

    private static async Task<int> GenClavesAsync(string[] args, TextWriter salida, TextWriter error)

    {

        var carpeta = Opcion(args, "--carpeta") ?? ".";

        // Proteccion contra sobreescritura accidental de la llave de confianza de la flota:

        // regenerar sin --force hace hard-fail antes de tocar disco (re-correr gen-claves

        // produce un par NUEVO, invalidando el Service ya desplegado).

        var forzar = Array.IndexOf(args, "--force") >= 0;

        Directory.CreateDirectory(carpeta);

        var privPath = Path.Combine(carpeta, "llave-privada.pem");

        var pubPath = Path.Combine(carpeta, "llave-publica.pem");

        // The check runs before any key is generated or written, so without --force an existing
        // pair is never touched, even if only one of the two files exists.
        if (!forzar && (File.Exists(privPath) || File.Exists(pubPath)))

        {

            await error.WriteLineAsync($"Ya existe una llave en '{carpeta}' (llave-privada.pem / llave-publica.pem). " +

                "Sobrescribirla destruye la ÚNICA llave de firma de la flota y rompe el auto-update de todos los " +

                "Cfdi.Service desplegados. Aborta sin tocar nada. Respalda la llave actual y usa --force sólo si " +

                "de verdad quieres reemplazarla.").ConfigureAwait(false);

            return 2;

        }

        var (priv, pub) = FirmadorRelease.GenerarParClaves();

        // The private key is written before the public one; if the second write fails, a lone
        // private key is left behind.
        await File.WriteAllTextAsync(privPath, priv).ConfigureAwait(false);

        await File.WriteAllTextAsync(pubPath, pub).ConfigureAwait(false);

        await error.WriteLineAsync($"Privada: {privPath}  (custodiar offline, NUNCA versionar)").ConfigureAwait(false);

        await error.WriteLineAsync($"Publica: {pubPath}   (embeber en Cfdi.Service como recurso)").ConfigureAwait(false);

        // Only the private key path goes to stdout, for scripts.
        await salida.WriteLineAsync(privPath).ConfigureAwait(false);

        return 0;

    }

    private static async Task<int> FirmarAsync(string[] args, TextWriter salida, TextWriter error)

    {

        var rutaManifiesto = Opcion(args, "--manifiesto");

        if (string.IsNullOrWhiteSpace(rutaManifiesto))

        {

            await error.WriteLineAsync("Falta --manifiesto <ruta al manifest.json>.").ConfigureAwait(false);

            return 2;

        }

        // With no --llave-privada, the key is looked for next to the manifest, for example
        // dist/manifest.json uses dist/llave-privada.pem.
        var rutaLlave = Opcion(args, "--llave-privada")

            ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(rutaManifiesto)) ?? ".", "llave-privada.pem");

        if (!File.Exists(rutaManifiesto))

        {

            await error.WriteLineAsync($"No existe el manifest: {rutaManifiesto}").ConfigureAwait(false);

            return 2;

        }

        if (!File.Exists(rutaLlave))

        {

            await error.WriteLineAsync($"No existe la llave privada: {rutaLlave}").ConfigureAwait(false);

            return 2;

        }

        var json = await File.ReadAllTextAsync(rutaManifiesto, Encoding.UTF8).ConfigureAwait(false);

        var priv = await File.ReadAllTextAsync(rutaLlave).ConfigureAwait(false);

        var firma = FirmadorRelease.Firmar(json, priv);

        // The manifest is embedded as a string, not as a parsed object, so the signed bytes
        // survive serialization and the verifier must check exactly that string.
        var envelope = new SignedManifest { manifest = json, firmaBase64 = Convert.ToBase64String(firma) };

        var salidaPath = Opcion(args, "--salida")

            ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(rutaManifiesto)) ?? ".", "manifest.signed.json");

        await File.WriteAllTextAsync(salidaPath, JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);

        await error.WriteLineAsync($"Firmado: {salidaPath}").ConfigureAwait(false);

        await salida.WriteLineAsync(salidaPath).ConfigureAwait(false);

        return 0;

    }

    /// <summary>
    /// Property names are lowercase on purpose: System.Text.Json writes them as they are, so they
    /// become the envelope keys "manifest" and "firmaBase64".
    /// </summary>
    private sealed class SignedManifest

    {

        public string manifest { get; set; } = "";

        public string firmaBase64 { get; set; } = "";

    }

    private static string? Opcion(string[] args, string nombre)

    {

        var i = Array.IndexOf(args, nombre);

        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    }

}
