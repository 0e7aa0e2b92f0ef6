/*
 * Wraps a given cfdi.exe in an in-memory zip with a single entry. It then hands that zip to
 * EmpaquetadorPayload.Anexar with a stub executable to produce the standalone installer bytes.
 */
using System.IO.Compression;

namespace Cfdi.Core.Estaciones;

public static class GeneradorInstaladorStandalone
{
    public const string EntradaCfdiExe = "cfdi.exe";

    public static byte[] ConstruirZipStandalone(byte[] cfdiExe)
    {
        ArgumentNullException.ThrowIfNull(cfdiExe);
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive first writes the zip's closing data, so ToArray returns a complete zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var entrada = zip.CreateEntry(EntradaCfdiExe).Open();
            entrada.Write(cfdiExe, 0, cfdiExe.Length);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Returns whatever EmpaquetadorPayload.Anexar produces from the stub and the zip bytes.
    /// </summary>
    public static byte[] ConstruirExe(byte[] stubBase, byte[] cfdiExe)
        => EmpaquetadorPayload.Anexar(stubBase, ConstruirZipStandalone(cfdiExe));
}
