using System.Globalization;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Orquesta el ciclo completo de seguimiento de cancelaciones: toma el <see cref="ICandadoCicloCancelacion"/>,
/// respeta el mínimo de minutos entre ciclos según la bitácora, resuelve los emisores y delega en
/// <see cref="IServicioSeguimientoCancelacion"/>.
/// </summary>
public sealed class EjecutorCicloSeguimiento : IEjecutorCicloSeguimiento
{
    /// <summary>Tolerancia para considerar que la última consulta de la bitácora está "en el futuro". Un equipo
    /// con el reloj adelantado escribe <c>ultima_consulta_utc</c> en su hora y el siguiente equipo, con la suya
    /// alineada, mediría una diferencia negativa y no volvería a consultar; pasada la tolerancia, esa consulta
    /// se toma como vieja y el ciclo corre.</summary>
    private static readonly TimeSpan ToleranciaRelojFuturo = TimeSpan.FromMinutes(5);

    /// <summary>Resumen en cero que se devuelve en los desenlaces en los que no se consultó nada.</summary>
    private static readonly ResumenCicloSeguimiento Vacio = new(0, 0, 0, 0, Array.Empty<SeguimientoCancelacion>(), true, 0);

    private readonly IServicioSeguimientoCancelacion _servicio;
    private readonly ICandadoCicloCancelacion _candado;
    private readonly IRepositorioSeguimientoCancelacion _bitacora;
    private readonly IListaEmpresasSupervision _empresas;
    private readonly OpcionesSeguimientoCancelacion _opciones;
    private readonly ILogger<EjecutorCicloSeguimiento> _log;
    private readonly TimeProvider _reloj;

    public EjecutorCicloSeguimiento(
        IServicioSeguimientoCancelacion servicio,
        ICandadoCicloCancelacion candado,
        IRepositorioSeguimientoCancelacion bitacora,
        IListaEmpresasSupervision empresas,
        IOptions<OpcionesSeguimientoCancelacion> opciones,
        ILogger<EjecutorCicloSeguimiento> log,
        TimeProvider? reloj = null)
    {
        ArgumentNullException.ThrowIfNull(servicio);
        ArgumentNullException.ThrowIfNull(candado);
        ArgumentNullException.ThrowIfNull(bitacora);
        ArgumentNullException.ThrowIfNull(empresas);
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(log);

        _servicio = servicio;
        _candado = candado;
        _bitacora = bitacora;
        _empresas = empresas;
        _opciones = opciones.Value;
        _log = log;
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>
    /// Steps run in a fixed order: the enabled check, then the lock, then the interval barrier
    /// (only for Regular runs without forzar and with MinutosEntreCiclos above zero), then the
    /// emitters, then the queries. Every early exit returns the zeroed summary instead of throwing.
    /// </summary>
    public async Task<ResultadoEjecucionCiclo> EjecutarAsync(
        ClaseCicloSeguimiento clase,
        string? rfcEmisor,
        DateTime desde,
        DateTime hasta,
        bool forzar,
        IReadOnlyCollection<TipoComprobante>? tipos = null,
        CancellationToken ct = default)
    {
        if (!_opciones.Habilitado)
        {
            return new ResultadoEjecucionCiclo(
                DesenlaceEjecucionCiclo.Deshabilitado,
                Vacio with { Habilitado = false },
                "SeguimientoCancelacion:Habilitado=false en la configuración; no se consultó nada.");
        }

        // A null tipos means the whole universe of document types. An empty collection is passed
        // through as given.
        IReadOnlyCollection<TipoComprobante> tiposEfectivos = tipos ?? UniversoSeguimientoCancelacion.Tipos;

        // Si otro proceso tiene el candado, salimos sin consultar nada.
        await using var candado = await _candado.IntentarTomarAsync(ct).ConfigureAwait(false);
        // A null lock means another machine holds it. Because of the await using, a lock that was
        // taken is held until this method returns, so the whole cycle, including the retro loop,
        // runs under it.
        if (candado is null)
        {
            _log.LogInformation("Ciclo de cancelaciones ({Clase}) omitido: otro equipo tiene el candado.", clase);
            // This read goes through the tolerant reader, so a database failure here still yields
            // CicloEnCurso with an empty list.
            var pendientes = await LeerPendientesSinConsultarAsync(ct).ConfigureAwait(false);

            return new ResultadoEjecucionCiclo(
                DesenlaceEjecucionCiclo.CicloEnCurso,
                Vacio with { Pendientes = pendientes },
                "Otro equipo está corriendo el ciclo de cancelaciones de este cliente; no se consultó nada.");
        }

        // Barrera anti-abuso: la bitácora es la fuente de verdad de la última consulta al SAT. Una consulta
        // "en el futuro" más allá de la tolerancia indica un reloj desfasado y se toma como vieja.
        if (clase == ClaseCicloSeguimiento.Ciclo && !forzar && _opciones.MinutosEntreCiclos > 0)
        {
            // Unlike the read at the lock exit, a failure here propagates to the caller.
            var pendientes = await _bitacora.ListarPendientesAsync(ct).ConfigureAwait(false);

            // DefaultIfEmpty makes Max return default(DateTime) when no entry was ever queried.
            // That value means there is no previous query, so the cycle runs.
            DateTime ultima = pendientes
                .Where(s => s.UltimaConsultaUtc.HasValue)
                .Select(s => s.UltimaConsultaUtc.Value)
                .DefaultIfEmpty()
                .Max();

            DateTime ahora = _reloj.GetUtcNow().UtcDateTime;

            // If the last query is 6 min ahead of this clock, it is treated as old and the cycle
            // runs. If it is 4 min ahead, the else branch sees a negative elapsed time, which is
            // under any positive interval, so the cycle is skipped and the message shows 0 min.
            if (ultima != default && ultima > ahora + ToleranciaRelojFuturo)
            {
                _log.LogWarning(
                    "Ciclo de cancelaciones: la última consulta de la bitácora ({Ultima:o}) está en el futuro respecto a este equipo ({Ahora:o}); reloj desfasado en alguna estación. Se toma como vieja y el ciclo corre.",
                    ultima,
                    ahora);
            }
            else if (ultima != default)
            {
                // With a last query at 10:00, now at 10:03 and MinutosEntreCiclos = 5, 3 min have
                // elapsed and the outcome is CicloReciente.
                TimeSpan transcurrido = ahora - ultima;

                if (transcurrido < TimeSpan.FromMinutes(_opciones.MinutosEntreCiclos))
                {
                    return new ResultadoEjecucionCiclo(
                        DesenlaceEjecucionCiclo.CicloReciente,
                        Vacio with { Pendientes = pendientes },
                        $"La bitácora se consultó al SAT hace {Math.Max(0, (int)transcurrido.TotalMinutes).ToString(CultureInfo.InvariantCulture)} min; "
                        + "use --forzar para consultar de todos modos.");
                }
            }
        }

        // Emitters are resolved after the barrier, so a run for a single RFC is still subject to
        // the interval.
        var emisores = await ResolverEmisoresAsync(rfcEmisor, ct).ConfigureAwait(false);

        if (emisores.Count == 0)
        {
            return new ResultadoEjecucionCiclo(
                DesenlaceEjecucionCiclo.SinEmisores,
                Vacio,
                "La base no tiene emisores en producción con CFDI (Nombres_Comerciales.usa_cfdi=1, en_produccion=1).");
        }

        if (clase == ClaseCicloSeguimiento.Ciclo)
        {
            // A regular run sends all emitters in one call.
            var resumen = await _servicio.EjecutarCicloAsync(emisores, desde, hasta, tiposEfectivos, ct).ConfigureAwait(false);
            return new ResultadoEjecucionCiclo(DesenlaceEjecucionCiclo.Ejecutado, resumen, string.Empty);
        }

        // Retro: un emisor a la vez, acumulando los conteos en un solo resumen.
        var total = Vacio;

        // Retro runs are sequential per emitter. Pendientes keeps only the last partial's list,
        // while the counts are summed. If one emitter throws or is cancelled, the totals gathered
        // so far are lost. The list is never empty here because of the SinEmisores check above.
        foreach (var emisor in emisores)
        {
            var parcial = await _servicio.EjecutarBarridoRetroAsync(emisor, desde, hasta, tiposEfectivos, ct).ConfigureAwait(false);

            total = new ResumenCicloSeguimiento(
                total.Revisados + parcial.Revisados,
                total.Transiciones + parcial.Transiciones,
                total.Adoptados + parcial.Adoptados,
                total.Fallidos + parcial.Fallidos,
                parcial.Pendientes,
                Habilitado: true,
                Consultados: total.Consultados + parcial.Consultados);
        }

        return new ResultadoEjecucionCiclo(DesenlaceEjecucionCiclo.Ejecutado, total, string.Empty);
    }

    /// <summary>
    /// Lee los pendientes de la bitácora para el informe cuando otro equipo tiene el ciclo en curso.
    /// Si la base falla se devuelve una lista vacía; mejor un informe sin listado que una excepción que
    /// reviente la corrida cuando este equipo no encargó nada.
    /// </summary>
    private async Task<IReadOnlyList<SeguimientoCancelacion>> LeerPendientesSinConsultarAsync(CancellationToken ct)
    {
        try { return await _bitacora.ListarPendientesAsync(ct).ConfigureAwait(false); }
        catch (Exception bd) when (bd is not OperationCanceledException)
        {
            _log.LogWarning(bd, "No se pudieron leer los pendientes de la bitácora con el ciclo en curso en otro equipo.");

            return Array.Empty<SeguimientoCancelacion>();
        }
    }

    /// <summary>
    /// El RFC por flag se usa recortado y en mayúsculas, sin validar su estructura fiscal; sin flag se toman
    /// los RFC distintos de las empresas en producción.
    /// </summary>
    private async Task<IReadOnlyList<string>> ResolverEmisoresAsync(string? rfcEmisor, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(rfcEmisor))
        {
            // An RFC given as an argument skips the EnProduccion filter.
            return new[] { rfcEmisor.Trim().ToUpperInvariant() };
        }

        var lista = await _empresas.ListarAsync(ct).ConfigureAwait(false);

        // Distinct runs after trimming and upper-casing, so " abc" and "ABC" collapse into a
        // single emitter.
        return lista
            .Where(e => e.EnProduccion && !string.IsNullOrWhiteSpace(e.Rfc))
            .Select(e => e.Rfc!.Trim().ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
