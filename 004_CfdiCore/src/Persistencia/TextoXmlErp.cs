using System.Text;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Decodificación del texto XML que llega del ERP.
/// </summary>
public static class TextoXmlErp
{
    /// <summary>
    /// With throwOnInvalidBytes the decoder raises DecoderFallbackException instead of inserting
    /// replacement characters, which is what lets Decodificar fall back to Windows-1252.
    /// </summary>
    private static readonly UTF8Encoding Utf8Estricto =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static readonly Encoding Cp1252 = ObtenerCp1252();

    private static readonly Encoding Cp1252Estricto =
        Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>
    /// Decodifica los bytes como UTF-8 estricto y, si no son UTF-8 válido, como Windows-1252.
    /// </summary>
    public static string Decodificar(byte[] bytes)
    {
        // Null and empty input both give an empty string instead of throwing.
        if (bytes is null || bytes.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            return Utf8Estricto.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Windows-1252 is only tried after strict UTF-8 fails, so valid UTF-8 is never read as
            // Windows-1252.
            return Cp1252.GetString(bytes);
        }
    }

    /// <returns>Codificación Windows-1252, tras registrar el proveedor de páginas de código.</returns>
    private static Encoding ObtenerCp1252()
    {
        // Code page 1252 is not available on .NET 8 until this provider is registered; the static
        // field initializer runs this once.
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        return Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// Repara texto mojibake (UTF-8 leído como Windows-1252) devolviéndolo a sus bytes
    /// Windows-1252 y decodificándolos como UTF-8 estricto.
    /// </summary>
    /// <returns>El texto reparado, o el original si no es mojibake reparable.</returns>
    public static string RepararMojibake(string texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return string.Empty;
        }

        try
        {
            // An encoder error means the text has characters Windows-1252 cannot hold; a decoder
            // error means the bytes are not UTF-8. Either way the input is returned unchanged.
            return Utf8Estricto.GetString(Cp1252Estricto.GetBytes(texto));
        }
        catch (Exception ex) when (ex is DecoderFallbackException || ex is EncoderFallbackException)
        {
            return texto;
        }
    }
}
