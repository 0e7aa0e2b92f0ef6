using Cfdi.Core.Modelo;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Orquesta el diagnóstico read-only del GetUuid del PAC para un (tipo, folio). NINGUNA
/// variante timbra ni escribe nada.
/// </summary>
public interface IServicioDiagnosticoPac
{
    /// <summary>
    /// Consulta el PAC con el pre-timbre guardado.
    /// <paramref name="forzarSandbox"/>: nunca el camino por defecto.
    /// </summary>
    Task<ResultadoDiagnosticoGetUuid> ConsultarGetUuidAsync(
        TipoComprobante tipo,
        int folio,
        string rfcEmisor,
        bool forzarSandbox = false,
        CancellationToken ct = default);
}
