using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// <see cref="IActualizadorVelopack"/> real sobre el Velopack gestionado: el
/// <see cref="UpdateManager"/> no se puede falsificar, de ahí el encapsulado en la composition root.
/// El feed es el repositorio público de releases («sin credenciales»).
/// </summary>
public sealed class ActualizadorVelopack : IActualizadorVelopack
{
    private const string FeedUrl = "https://github.com/quararel/cfdi-releases";
    private static readonly TimeSpan EsperaPuerta = TimeSpan.FromSeconds(10);

    private readonly PuertaActualizacion _puerta;

    public ActualizadorVelopack(PuertaActualizacion? puerta = null)
    {
        _puerta = puerta ?? PuertaActualizacion.PorDefecto();
    }

    /// <inheritdoc />
    /// <remarks>La descarga puede tardar; la aplicación solo ocurre si la puerta concede la
    /// reserva, y si no queda diferida.</remarks>
    public async Task<InformeUpdate> ActualizarAsync()
    {
        // A null token reads the public feed; prerelease: false skips pre-release versions.
        var source = new GithubSource(FeedUrl, null, prerelease: false);
        var mgr = new UpdateManager(source);

        // When running outside a Velopack installation, nothing is checked or downloaded.
        if (!mgr.IsInstalled)
        {
            return new InformeUpdate(ResultadoUpdate.SinNovedad, null, string.Empty);
        }

        var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        if (info is null)
        {
            return new InformeUpdate(ResultadoUpdate.SinNovedad, null, string.Empty);
        }

        // Download happens before the reservation, so a deferred update may already be on disk.
        await mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
        var version = info.TargetFullRelease.Version.ToString();

        // ApplyUpdatesAndExit termina el proceso: solo se ejecuta bajo la reserva de la puerta.
        return AplicarBajoReserva(version, () => mgr.ApplyUpdatesAndExit(info.TargetFullRelease));
    }

    /// <summary>El reemplazo de la distribución ocurre SOLO ante una reserva concedida por la
    /// <see cref="PuertaActualizacion"/>; si no se concede, la actualización queda diferida.</summary>
    internal InformeUpdate AplicarBajoReserva(string version, Action aplicar)
    {
        // Waits up to EsperaPuerta (10 seconds) for the gate; if refused, the update is reported
        // as Diferido with the gate's reason.
        var reserva = _puerta.ReservarAplicacion(version, EsperaPuerta);
        if (!reserva.Concedida)
        {
            return new InformeUpdate(ResultadoUpdate.Diferido, version, reserva.Motivo);
        }

        try
        {
            aplicar();
        }
        catch (Exception)
        {
            // The reservation is released only on failure; on success ApplyUpdatesAndExit ends the
            // process while it is held.
            _puerta.LiberarReserva(version);
            throw;
        }

        // Reached only when aplicar returns, for instance with an injected action in tests.
        return new InformeUpdate(ResultadoUpdate.Aplicado, version, string.Empty);
    }
}
