using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Forms;

/// <summary>Monitor de cancelaciones en proceso y acceso a la pantalla de cancelaciones.</summary>
public sealed partial class MainForm
{
    // Context the monitor was last started with. The 30 s grid refresh reloads with the same
    // filters, and restarting the monitor each time would push its 30 min tick out forever.
    private (string Rfc, DateTime Desde, DateTime Hasta, string Tipos)? _contextoMonitor;

    /// <summary>
    /// Pone al monitor a seguir al emisor, rango y tipos de la última carga. El rango del grid es de
    /// días completos; el monitor recibe el fin exclusivo (el día siguiente a «Hasta» a las 00:00).
    /// </summary>
    private void IniciarMonitor(FiltrosSupervision filtros)
    {
        if (string.IsNullOrWhiteSpace(filtros.Rfc))
        {
            // Sin un RFC no hay a quién seguir.
            _contextoMonitor = null;
            _monitor.Detener();
            return;
        }

        var contexto = (
            filtros.Rfc,
            filtros.FechaDesde.ToDateTime(TimeOnly.MinValue),
            filtros.FechaHasta.AddDays(1).ToDateTime(TimeOnly.MinValue),
            string.Join(",", filtros.Tipos.OrderBy(t => t)));
        if (_monitor.Activo && _contextoMonitor == contexto)
        {
            return;
        }

        _monitor.Iniciar(contexto.Item1, contexto.Item2, contexto.Item3, filtros.Tipos);
        _contextoMonitor = contexto;
    }

    /// <summary>
    /// «Cancelaciones»: abre la pantalla de seguimiento del emisor elegido y, al cerrarla, recarga el
    /// grid (un abandono o un barrido retro cambian lo que se ve).
    /// </summary>
    private async Task OnCancelacionesClickAsync()
    {
        if (_filtros.EmpresaSeleccionada is not { } empresa)
        {
            return;
        }

        using (var form = new CancelacionesForm(_sp, empresa.Rfc))
        {
            form.ShowDialog(this);
        }

        await RecargarAsync().ConfigureAwait(true);
    }
}
