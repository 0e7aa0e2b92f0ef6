using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;
using Cfdi.Core.Servicios;
using Microsoft.Extensions.DependencyInjection;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Implementación del timbrado ad-hoc de la supervisora: delega en <see cref="IFachadaTimbrado"/>
/// del Core. Atómico por CFDI y secuencial.
/// </summary>
/// <remarks>
/// <para>Cada timbrado abre su propio scope, y el lote tolera un CFDI problemático sin tocar
/// el siguiente.</para>
/// <para>Una <see cref="OperationCanceledException"/> se reporta como cancelado y aborta el bucle.
/// Otra <see cref="Exception"/> queda como fallido (<see cref="ResultadoTimbradoLote.MensajeError"/>)
/// sin tragarse silenciosamente.</para>
/// </remarks>
public sealed class ServicioTimbradoSupervisor : IServicioTimbradoSupervisor
{
    /// <summary>Pausa entre CFDIs consecutivos.</summary>
    private static readonly TimeSpan Espaciado = TimeSpan.FromMilliseconds(500);

    private readonly IServiceScopeFactory _scopeFactory;

    public ServicioTimbradoSupervisor(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ResultadoTimbradoLote>> TimbrarLoteAsync(
        IReadOnlyList<ObjetivoTimbrado> objetivos,
        bool forzarSandbox,
        IProgress<ProgresoTimbradoLote> progreso,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(objetivos);
        ArgumentNullException.ThrowIfNull(progreso);

        // Ambiente solicitado para todo el lote: sandbox forzado o el configurado.
        var ambiente = forzarSandbox ? AmbientePacSolicitado.ForzarSandbox : AmbientePacSolicitado.Auto;
        var resultados = new List<ResultadoTimbradoLote>(objetivos.Count);
        for (var i = 0; i < objetivos.Count; i++)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var objetivo = objetivos[i];
            // Progress is reported before the pause, with a zero-based index: the first CFDI
            // reports 0 of Count.
            progreso.Report(new ProgresoTimbradoLote(i, objetivos.Count, objetivo));

            // The pause happens only between CFDIs. Three targets wait 2 × 500 ms, 1 s in total.
            if (i > 0)
            {
                try
                {
                    await Task.Delay(Espaciado, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling during the pause stops the batch without adding a result for this
                    // target.
                    break;
                }
            }

            try
            {
                // Un scope por CFDI: las dependencias scoped del timbrado no se comparten entre CFDIs.
                using var scope = _scopeFactory.CreateScope();
                var resultado = await scope.ServiceProvider
                    .GetRequiredService<IFachadaTimbrado>()
                    .TimbrarAsync(objetivo.Tipo, objetivo.Folio, ambiente, relacion: null, ct)
                    .ConfigureAwait(false);

                // Only the Exitoso state counts as success. Any other state returns the
                // provider's MensajeError.
                var ok = resultado.Estado == EstadoTimbrado.Exitoso;
                resultados.Add(new ResultadoTimbradoLote(
                    objetivo,
                    Exito: ok,
                    Uuid: resultado.Uuid,
                    MensajeError: ok ? null : resultado.MensajeError));
            }
            catch (OperationCanceledException)
            {
                resultados.Add(new ResultadoTimbradoLote(objetivo, Exito: false, Uuid: null, MensajeError: "Timbrado cancelado"));
                break;
            }
            catch (Exception ex)
            {
                // The failure is recorded for this CFDI only, and the loop goes on to the next
                // one.
                resultados.Add(new ResultadoTimbradoLote(objetivo, Exito: false, Uuid: null, MensajeError: ex.Message));
            }
        }

        return resultados;
    }
}
