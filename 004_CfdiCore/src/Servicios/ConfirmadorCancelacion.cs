using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

public sealed class ConfirmadorCancelacion : IConfirmadorCancelacion
{
    public Task<ResultadoConfirmacion> ConfirmarAsync(TipoComprobante tipo, int folio, int usuario, string motivo, CancellationToken ct = default)
        => throw new NotSupportedException("La confirmación de cancelaciones aún no está en esta versión.");
}
