namespace Cfdi.Core.Sat;

/// <summary>
/// Opciones de la consulta de estado de CFDI en el SAT (sección <c>Sat</c>).
/// </summary>
public sealed record OpcionesConsultaSat
{
    /// <summary>Endpoint de <c>ConsultaCFDIService.svc</c>; por defecto el del SAT.</summary>
    public string UrlConsulta { get; init; } = ConsultaEstadoSatSoap.UrlServicio;
}
