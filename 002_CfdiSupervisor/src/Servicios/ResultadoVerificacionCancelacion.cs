using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Resultado de verificar un CFDI ante el SAT dentro del ciclo de cancelación. Envuelve la clasificación y el estado
/// SAT para que la interfaz lo muestre. El comprobante se conserva dentro de <see cref="Candidato" />.
/// </summary>
/// <param name="Candidato">Lo que se verificó - requerido.</param>
/// <param name="Clasificacion">A que grupo del ciclo quedo asignado - requerido.</param>
/// <param name="Sat">Estado que respondió el SAT, o <c>null</c> si la consulta fallo antes de responder.</param>
/// <param name="Error">Descripción legible de por que no se pudo obtener un estado del SAT, cuando aplica.</param>
public sealed record ResultadoVerificacionCancelacion(
    CandidatoCancelacion Candidato,
    ClasificacionCancelacion Clasificacion,
    Cfdi.Core.Sat.EstadoSatCfdi? Sat,
    string? Error);
