using QRCoder;
using SdImage = System.Drawing.Image;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Genera la imagen del código QR de la URL de consulta de un CFDI con QRCoder.
/// </summary>
/// <remarks>
/// Dependencia: QRCoder (genera un PNG que se carga como <see cref="System.Drawing.Image" />). Manejo de errores: retorna
/// null ante una URL vacia o error de generacion; sin efectos secundarios.
/// </remarks>
internal static class GeneradorQr
{
    /// <summary>
    /// Image del codigo QR de <paramref name="url" />; null si la URL esta vacia o QRCoder falla.
    /// </summary>
    /// <param name="url">URL de consulta del CFDI a codificar en el QR - requerido.</param>
    /// <param name="pixelesPorModulo">Tamaño de cada modulo/celda en píxeles - opcional. (Por defecto: 4).</param>
    /// <returns>Image del QR o null si no se puede generar.</returns>
    public static SdImage? Generar(string url, int pixelesPorModulo = 4)
    {
        // A whitespace-only URL is treated as empty and never reaches QRCoder.
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            using var generador = new QRCodeGenerator();
            // Level Q lets the code still be read with part of it damaged, at the cost of a denser
            // image.
            using var datos = generador.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            var png = new PngByteQRCode(datos);
            byte[] grafico = png.GetGraphic(pixelesPorModulo, drawQuietZones: true);
            // The stream is not disposed here because an Image loaded with FromStream needs its
            // stream for as long as the image lives.
            return SdImage.FromStream(new MemoryStream(grafico));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
            // Falla de generacion de QRCoder: no hay imagen.
            return null;
        }
    }
}
