using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Recovery;

/// <summary>
/// Consulta positiva al PAC (read-only): pregunta si un pre-timbre guardado por el ledger YA esta
/// timbrado y, si lo esta, devuelve su UUID. La implementacion concreta ES el adaptador PAC
/// (decodifica el pre-timbre y delega en <c>IPac.ConsultarUuidTimbradoAsync</c>). Esta
/// abstraccion existe para que el escaneo/backfill testeen con un fake (sin red, sin PAC).
/// </summary>
public interface IConsultaPositivaPac
{
    /// <summary>
    /// UUID del TFD si el pre-timbre ya esta timbrado en el PAC; <c>null</c> si la consulta
    /// positiva NO reconoce el CFDI. Una falla transitoria del PAC se PROPAGA como
    /// <see cref="Cfdi.Core.Resultados.ErrorPacRecuperableException"/>. Esta capa NO la atrapa:
    /// el caller decide la clasificacion.
    /// </summary>
    Task<string?> ConsultarUuidAsync(
        TipoComprobante tipo,
        int folio,
        ConfiguracionEmpresa cfg,
        bool esPruebas,
        byte[] preTimbre,
        CancellationToken ct = default);
}
