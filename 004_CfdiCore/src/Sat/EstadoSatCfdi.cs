using System.Net.Http;

namespace Cfdi.Core.Sat;

/// <summary>
/// Estado reportado por el SAT para un CFDI consultado por UUID, derivado del
/// campo <c>Estado</c> del <c>ConsultaResult</c>.
/// </summary>
public enum EstadoSat
{
    /// <summary>
    /// Explicit values keep the numbers stable if the enum is persisted or serialized as an
    /// integer.
    /// </summary>
    Vigente = 0,
    Cancelado = 1,
    NoEncontrado = 2,
}

/// <summary>Resultado completo de una consulta de estado de CFDI en el SAT.</summary>
public sealed record EstadoSatCfdi(
    EstadoSat Estado,
    string? EstatusCancelacion,
    string? EsCancelable,
    string? CodigoEstatus);

/// <summary>Consulta el estado de un CFDI en el SAT por UUID.</summary>
public interface IConsultaEstadoSat
{
    /// <summary>
    /// Consulta el estado del CFDI identificado por <paramref name="uuid"/>
    /// (TFD1) en el SAT. Lanza <see cref="HttpRequestException"/> cuando el
    /// HTTP devuelve status no-2xx y <see cref="FormatException"/> cuando el
    /// body no es XML válido o le falta el nodo Estado.
    /// </summary>
    Task<EstadoSatCfdi> ConsultarAsync(
        string rfcEmisor,
        string rfcReceptor,
        decimal total,
        string uuid,
        CancellationToken ct = default);
}
