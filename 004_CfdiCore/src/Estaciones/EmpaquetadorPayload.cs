using System.Buffers.Binary;
using System.Text;

namespace Cfdi.Core.Estaciones;

/// <summary>
/// Embebe/extrae el payload (zip de la instalaci?n privada) en un ejecutable derivado.
///
/// Formato (little-endian):
///   [exe base ?][payload][magic (8 bytes ASCII "CFDIPKG1")][longitud payload (8 bytes)]
/// Se lee desde el final del archivo: &#218;ltimos 16 bytes = magic + longitud.
/// </summary>
public static class EmpaquetadorPayload
{
    /// <summary>Ancla que precede al zip embebido en el instalador autocontenido.</summary>
    public static readonly byte[] MagicInstalador =
        System.Text.Encoding.ASCII.GetBytes("CFDIPKG1");

    private const int TamMagic = 8;
    private const int TamFooter = 16;

    /// <summary>Concatena el exe base con el payload y el pie de b?squeda inversa.</summary>
    public static byte[] Anexar(byte[] exeBase, byte[] payload) =>
        Anexar(exeBase, payload, MagicInstalador);

    public static byte[] Anexar(byte[] exeBase, byte[] payload, ReadOnlySpan<byte> magic)
    {
        // The footer layout assumes exactly 8 magic bytes. Both Extraer overloads read the length
        // right after them, so any other size would misplace it.
        if (magic.Length != TamMagic)
            throw new ArgumentException($"El magic debe medir {TamMagic} bytes.", nameof(magic));

        var salida = new byte[exeBase.Length + payload.Length + TamFooter];
        Buffer.BlockCopy(exeBase, 0, salida, 0, exeBase.Length);
        Buffer.BlockCopy(payload, 0, salida, exeBase.Length, payload.Length);

        var posPie = exeBase.Length + payload.Length;
        magic.CopyTo(salida.AsSpan(posPie, TamMagic));
        // The length is stored as a 64-bit little-endian value. Example: exe 1000 bytes plus
        // payload 200 gives 1216 bytes, with magic at 1200..1207 and length at 1208..1215.
        BinaryPrimitives.WriteInt64LittleEndian(salida.AsSpan(posPie + TamMagic, 8), payload.Length);
        return salida;
    }

    /// <summary>
    /// Extrae el payload desde la cola del archivo en memoria.
    /// Devuelve <c>null</c> si el marcador no existe.
    /// </summary>
    public static byte[]? Extraer(byte[] selfExe) =>
        Extraer(selfExe, MagicInstalador);

    public static byte[]? Extraer(byte[] selfExe, ReadOnlySpan<byte> magic)
    {
        // Input shorter than the 16-byte footer cannot carry a package, so it returns null.
        if (selfExe.Length < TamFooter)
            return null;

        // Only the last 16 bytes are inspected. The payload itself is not validated beyond the
        // length bounds.
        var posPie = selfExe.Length - TamFooter;
        var visto = selfExe.AsSpan(posPie, TamMagic);
        if (!visto.SequenceEqual(magic))
            return null;

        var longitud = BinaryPrimitives.ReadInt64LittleEndian(
            selfExe.AsSpan(posPie + TamMagic, 8));
        // longitud ? payload; el inicio (posPie - longitud) debe ser >= 0.
        if (longitud < 0 || longitud > posPie)
            return null;

        // The int casts cannot overflow because longitud was bounded by posPie, which is itself an
        // int.
        var inicioPayload = posPie - (int)longitud;
        var payload = new byte[longitud];
        Buffer.BlockCopy(selfExe, inicioPayload, payload, 0, (int)longitud);
        return payload;
    }

    /// <summary>
    /// Variante que lee desde un stream sin cargarlo completo. Coincide con
    /// <see cref="Extraer(byte[])"/> en el resultado.
    /// </summary>
    public static byte[]? Extraer(Stream archivo, ReadOnlySpan<byte> magic)
    {
        // The stream must be seekable, because Length and Seek are used. Files shorter than the
        // footer yield null rather than an exception.
        if (archivo.Length < TamFooter)
            return null;

        archivo.Seek(-TamFooter, SeekOrigin.End);
        Span<byte> pie = stackalloc byte[TamFooter];
        archivo.ReadExactly(pie);

        if (!pie[..TamMagic].SequenceEqual(magic))
            return null;

        var longitud = BinaryPrimitives.ReadInt64LittleEndian(pie[TamMagic..]);
        var max = archivo.Length - TamFooter;
        if (longitud < 0 || longitud > max)
            return null;

        // This seeks back over the footer and the payload to reach the payload's first byte.
        archivo.Seek(-(TamFooter + longitud), SeekOrigin.End);
        var payload = new byte[longitud];
        archivo.ReadExactly(payload);
        return payload;
    }
}
