using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Cfdi.Core.Seguridad;

/// <summary>
/// Construye un <see cref="SocketsHttpHandler"/> que valida la cadena TLS del
/// destino contra el certificado raíz dado, ignorando la cadena del sistema
/// operativo. Defiende contra una CA pública comprometida: aunque emita un
/// certificado válido para el host, la cadena no terminará en
/// nuestra raíz y el handshake fallará.
/// </summary>
public static class FabricaHttpClientPinned
{
    /// <summary>
    /// Devuelve el handler listo para usar, o null y un mensaje de error si el
    /// certificado raíz falta o no se puede leer. Para URLs que no son HTTPS
    /// regresa un handler sin validación adicional.
    /// </summary>
    public static (SocketsHttpHandler? Handler, string? Error) CrearHandler(string urlServicio, string rutaCer)
    {
        // Created up front so every branch either returns it or disposes it.
        var handler = new SocketsHttpHandler();

        // Any URL starting with "https" gets pinning. Everything else, including plain http, gets
        // a default handler with standard validation.
        if (!urlServicio.StartsWith("https", StringComparison.OrdinalIgnoreCase))
        {
            // Para conexiones HTTP planas no aplica TLS pinning.
            return (handler, null);
        }

        // Missing root returns an error instead of falling back to system trust, so callers cannot
        // accidentally connect unpinned.
        if (!File.Exists(rutaCer))
        {
            handler.Dispose();
            return (null, $"Falta el certificado raíz ({Path.GetFileName(rutaCer)}); no puedo validar TLS de forma segura.");
        }

        X509Certificate2 raiz;
        try
        {
            // The root certificate is captured by the callback below and lives as long as the
            // handler.
            raiz = new X509Certificate2(rutaCer);
        }
        catch (Exception ex)
        {
            handler.Dispose();
            return (null, $"No pude leer el certificado raíz: {ex.Message}");
        }

        // The host is taken from the configured URL, so redirects to another host fail the
        // hostname check in the callback.
        string hostEsperado = new Uri(urlServicio).Host;

        // The system's chain result passed in the callback's last parameter is ignored; acceptance
        // depends solely on ValidarContraRaiz.
        handler.SslOptions.RemoteCertificateValidationCallback =
            (_, certificado, _, _) => ValidadorCadenaPinned.ValidarContraRaiz(
                certificado as X509Certificate2, raiz, hostEsperado);

        return (handler, null);
    }
}
