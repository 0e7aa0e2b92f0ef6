using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>
/// Contenido del envelope que marca el intento en el instante en que el sobre empieza a escribirse.
/// Distingue una falla antes de enviar nada de una falla mientras se esperaba la respuesta.
/// </summary>
internal sealed class ContenidoObservado : HttpContent
{
    /// <summary>
    /// The body is encoded once, so every time the content is serialised it sends identical bytes
    /// and the same length.
    /// </summary>
    readonly byte[] _cuerpo;
    readonly IntentoTransmision _intento;

    public ContenidoObservado(string envelope, IntentoTransmision intento)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(intento);

        _cuerpo = Encoding.UTF8.GetBytes(envelope);
        _intento = intento;
        // The charset is set to match the UTF-8 encoding of the bytes above.
        Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = Encoding.UTF8.WebName };
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    // .NET Framework's HttpContent has no overload with a token to override.
    protected
#if !NETFRAMEWORK
        override
#endif
        Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // The mark is set before the first byte is written, so a failure during the write already
        // counts as "something was sent".
        _intento.MarcarEnvio();
        return stream.WriteAsync(_cuerpo, cancellationToken).AsTask();
    }

    protected override bool TryComputeLength(out long length)
    {
        // Reporting a known length lets the request go out with Content-Length instead of chunked
        // encoding.
        length = _cuerpo.Length;
        return true;
    }

    protected override Task<Stream> CreateContentReadStreamAsync() => Task.FromResult<Stream>(new MemoryStream(_cuerpo, writable: false));
}
