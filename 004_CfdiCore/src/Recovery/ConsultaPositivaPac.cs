using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Recovery;

/// <summary>
/// El "interrogatorio positivo" al PAC antes de volver a timbrar: se le pregunta si ya reconoce
/// el pre-timbre de un claim vencido. Si lo reconoce, se devuelve su UUID y el consumidor decide
/// retomarlo en vez de re-timbrar. El probe NO muta NADA. Si el PAC no contesta dentro de
/// <see cref="Timeout"/> o la consulta falla, se devuelve null y se sigue al PAC.
/// </summary>
public sealed record ConsultaPositivaPac(IPac Pac, ILogger<ConsultaPositivaPac> Log) : IConsultaPositivaPac
{
  // ACOTADA: un publicar en vuelo no aguanta un PAC colgado.
  public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);

  public async Task<string?> ConsultarUuidAsync(TipoComprobante tipo, int folio,
    ConfiguracionEmpresa cfg, bool esPruebas, byte[] preTimbre, CancellationToken ct = default)
  {
    try
    {
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      // The timeout is linked to the caller's token, so either one cancels the query; a hung
      // provider costs at most Timeout.
      cts.CancelAfter(Timeout);
      var uuid = await Pac.ConsultarUuidTimbradoAsync(preTimbre, cfg.Pac, esPruebas, cts.Token)
        .ConfigureAwait(false);
      if (!string.IsNullOrWhiteSpace(uuid))
        Log.LogWarning("Folio {Tipo} {Folio}: el PAC SÍ reconoce el pre-timbre del claim vencido (uuid {Uuid}); " +
          "no se re-timbra", tipo, folio, uuid);
      // A blank or whitespace answer counts as "not recognized" and becomes null, so callers only
      // ever see a real id or null.
      return string.IsNullOrWhiteSpace(uuid) ? null : uuid;
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      Log.LogWarning("Folio {Tipo} {Folio}: la consulta positiva al PAC no contestó en {Timeout}; " +
        "se sigue al PAC", tipo, folio, Timeout);
      return null;
    }
    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
    {
      Log.LogWarning(ex, "Folio {Tipo} {Folio}: falló la consulta positiva al PAC; se sigue al PAC",
        tipo, folio);
      return null;
    }
  }
}
