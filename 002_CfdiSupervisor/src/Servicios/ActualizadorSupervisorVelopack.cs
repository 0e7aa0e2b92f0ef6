/*
 * Checks a GitHub-hosted Velopack release feed for a newer Monitor version and can then download
 * it, apply it and restart. The search creates the update manager on first use and keeps any
 * release it finds; the apply step reuses both, so it only acts after a search has found an
 * update.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Velopack;
using Velopack.Sources;

namespace Cfdi.Supervisor.Servicios;

/// <summary>Actualizador del Monitor basado en Velopack, con el feed de versiones publicado en GitHub.</summary>
internal sealed class ActualizadorSupervisorVelopack : IActualizadorSupervisor
{
    /// <summary>Repositorio GitHub del feed de actualizaciones del Monitor.</summary>
    internal const string FeedUrl = "https://github.com/ejemplo-org/cfdi-supervisor-releases";

    private UpdateManager? _mgr;
    private UpdateInfo? _pendiente;

    /// <inheritdoc />
    public async Task<string?> BuscarActualizacionAsync(CancellationToken ct = default)
    {
        try
        {
            _mgr ??= new UpdateManager(new GithubSource(FeedUrl, null, prerelease: false));
            if (!_mgr.IsInstalled)
            {
                return null; // no instalado vía Setup — sin actualizaciones
            }
            // A null result means there is no newer release, and it replaces any earlier pending
            // update, so a later apply call does nothing.
            _pendiente = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            return _pendiente?.TargetFullRelease.Version.ToString();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Feed or network failures are logged quietly and reported as "no update"; only
            // cancellation reaches the caller.
            Log.Debug(ex, "No se pudo consultar el feed de actualizaciones del Monitor.");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task AplicarYReiniciarAsync(CancellationToken ct = default)
    {
        if (_mgr is null || _pendiente is null)
        {
            return;
        }
        await _mgr.DownloadUpdatesAsync(_pendiente).ConfigureAwait(false);
        _mgr.ApplyUpdatesAndRestart(_pendiente.TargetFullRelease);
    }
}
