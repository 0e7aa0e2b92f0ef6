namespace Cfdi.Core.Pac;

/// <summary>
/// Error durante el timbrado remoto, con clasificación transiente (reintentable) vs determinista.
/// </summary>
/// <remarks>
/// Los errores transientes (red, timeout, fallo intermitente del PAC) se pueden reintentar;
/// los deterministas (respuesta no exitosa persistente, CFDI rechazado) no.
/// </remarks>
public sealed class ExcepcionPac : Exception
{
    /// <summary>
    /// Código de error del PAC (p.ej. «270», «205»), cuando existe.
    /// </summary>
    public string? CodigoErrorPac { get; }

    /// <summary>
    /// Si es true, el orquestador puede reintentar con el mismo folio; si no, requiere
    /// escalar a revisión manual del folio.
    /// </summary>
    public bool EsTransiente { get; }

    /// <summary>
    /// False si el error ocurrió antes de enviar (por ejemplo configuración o certificado);
    /// true si hubo envío o el resultado del envío es incierto.
    /// </summary>
    public bool SeEnvioAlgo { get; }

    /// <summary>
    /// True si la respuesta del PAC llegó vacía, sin indicar la razón del rechazo.
    /// </summary>
    public bool RespuestaVacia { get; }

    /// <summary>
    /// Defaults describe a non-transient error after sending: esTransiente false, seEnvioAlgo true,
    /// respuestaVacia false.
    /// </summary>
    public ExcepcionPac(
        string mensaje,
        string? codigoErrorPac = null,
        bool esTransiente = false,
        Exception? inner = null,
        bool seEnvioAlgo = true,
        bool respuestaVacia = false)
        : base(mensaje, inner)
    {
        CodigoErrorPac = codigoErrorPac;
        EsTransiente = esTransiente;
        // Defaults to true so a caller that omits it treats the outcome as possibly sent.
        SeEnvioAlgo = seEnvioAlgo;
        RespuestaVacia = respuestaVacia;
    }
}
