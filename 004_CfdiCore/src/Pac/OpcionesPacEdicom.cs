namespace Cfdi.Core.Pac;

/// <summary>
/// Opciones del cliente SOAP que conecta con el PAC Edicom.
/// </summary>
public sealed record OpcionesPacEdicom
{
    /// <summary>Endpoint SOAP de producción.</summary>
    public string EndpointProduccion { get; init; } =
        "https://cfdiws.sedeb2b.com/EdiwinWS/services/CFDi";

    /// <summary>Endpoint SOAP de pruebas (sandbox).</summary>
    public string EndpointPruebas { get; init; } =
        "https://cfdiws.sedeb2b.com/EdiwinWS/services/CFDi";

    /// <summary>
    /// Indica si se concedió producción para esta sesión; false usa sandbox.
    /// </summary>
    public bool EnProduccion { get; set; }

    /// <summary>
    /// Tiempo máximo de espera de la respuesta SOAP.
    /// </summary>
    public int TimeoutSegundos { get; init; } = 30;

    /// <summary>
    /// Espera máxima para establecer la conexión HTTP (connect-timeout).
    /// </summary>
    public int ConnectTimeoutSegundos { get; init; } = 5;

    /// <summary>
    /// Techo total por llamada incluyendo los reintentos.
    /// </summary>
    public int TechoTotalSegundos { get; init; } = 60;

    /// <summary>
    /// Reintentos como máximo ante error transiente de red o fallo del PAC.
    /// </summary>
    public int MaxReintentos { get; init; } = 3;

    /// <summary>
    /// Reintentos como máximo para <c>CancelarCfdi</c>, separados del máximo general.
    /// </summary>
    public int MaxReintentosCancelacion { get; init; } = 2;

    /// <summary>
    /// Espera base en milisegundos entre reintentos de cancelación.
    /// </summary>
    public int EsperaBaseReintentoCancelacionMs { get; init; } = 300;

    /// <summary>
    /// Directorio donde se vuelca la evidencia de cada intento de cancelación.
    /// </summary>
    public string? DirectorioVolcadoCancelacion { get; init; }
        = "%ProgramData%\\CFDI\\diagnostico\\cancelaciones";
}
