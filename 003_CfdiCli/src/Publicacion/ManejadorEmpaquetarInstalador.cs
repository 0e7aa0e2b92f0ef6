/*
 * Builds a client's standalone installer for the empaquetar-instalador verb, which Program
 * dispatches before any host is built. It checks the three required options and that both input
 * files exist, reads them into memory, and passes them to GeneradorInstaladorStandalone. The
 * result is written as InstalarCFDI-<cliente>.exe in the output folder. Usage or missing-file
 * errors return 2 and success returns 0.
 */
using Cfdi.Core.Estaciones;

namespace Cfdi.Cli.Publicacion;

/// <summary>

/// <c>cfdi empaquetar-instalador --base &lt;stub&gt; --cfdi-exe &lt;cfdi.exe self-contained&gt;

/// --cliente &lt;Nombre&gt; [--salida &lt;carpeta&gt;]</c>

///

/// Arma el instalador standalone de cliente: el stub base con el cfdi.exe self-contained

/// embebido, y SIN cfdi.config.json (se entrega aparte, junto al instalador).

/// </summary>

public static class ManejadorEmpaquetarInstalador

{

    public const string Verbo = "empaquetar-instalador";

    /// <summary>
    /// Only args[0] is compared, so the verb must be the first argument.
    /// </summary>
    public static bool EsVerbo(string[] args) => args.Length > 0 && args[0] == Verbo;

    public static async Task<int> EjecutarAsync(string[] args, TextWriter salida, TextWriter error)

    {

        var baseStub = Opcion(args, "--base");

        var rutaCfdiExe = Opcion(args, "--cfdi-exe");

        var cliente = Opcion(args, "--cliente");

        // Without --salida, the installer lands in the current working directory.
        var rutaSalida = Opcion(args, "--salida") ?? ".";

        if (string.IsNullOrWhiteSpace(baseStub) || string.IsNullOrWhiteSpace(rutaCfdiExe) || string.IsNullOrWhiteSpace(cliente))

        {

            await error.WriteLineAsync($"Uso: cfdi {Verbo} --base <stub InstalarCFDI.exe> --cfdi-exe <cfdi.exe self-contained> --cliente <Nombre> [--salida <carpeta>]").ConfigureAwait(false);

            return 2;

        }

        if (!File.Exists(baseStub))

        {

            await error.WriteLineAsync($"No existe el instalador base: {baseStub}").ConfigureAwait(false);

            return 2;

        }

        if (!File.Exists(rutaCfdiExe))

        {

            await error.WriteLineAsync($"No existe el cfdi.exe: {rutaCfdiExe}").ConfigureAwait(false);

            return 2;

        }

        var stub = await File.ReadAllBytesAsync(baseStub).ConfigureAwait(false);

        var cfdiExe = await File.ReadAllBytesAsync(rutaCfdiExe).ConfigureAwait(false);

        var exe = GeneradorInstaladorStandalone.ConstruirExe(stub, cfdiExe);

        Directory.CreateDirectory(rutaSalida);

        var destino = Path.Combine(rutaSalida, $"InstalarCFDI-{cliente}.exe");

        // Writing to a .tmp sibling and then moving it means destino never holds a half-written
        // file, and overwrite replaces an earlier installer for the same client.
        EscribirAtomico(destino, exe);

        await error.WriteLineAsync($"Instalador standalone listo: {destino}  (recuerda entregarlo JUNTO al cfdi.config.json del cliente, del vault).").ConfigureAwait(false);

        // salida receives only the final path; the human notice goes to error.
        await salida.WriteLineAsync(destino).ConfigureAwait(false);

        return 0;

    }

    private static void EscribirAtomico(string destino, byte[] contenido)

    {

        var tmp = destino + ".tmp";

        try

        {

            File.WriteAllBytes(tmp, contenido);

            File.Move(tmp, destino, overwrite: true);

        }

        finally

        {

            // The .tmp survives only if the write or move threw; deletion errors are swallowed so
            // they don't replace that exception.
            if (File.Exists(tmp))

            {

                try { File.Delete(tmp); } catch { /* best-effort */ }

            }

        }

    }

    private static string? Opcion(string[] args, string nombre)

    {

        var i = Array.IndexOf(args, nombre);

        // Takes the value after the first match; e.g. ["empaquetar-instalador","--base","a.exe"]
        // with "--base" gives i=1 → "a.exe", but a trailing flag with no value yields null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    }

}
