namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Compuerta de <c>cfdi update</c> frente a las corridas en vuelo y a otros applies de la
/// estación. Combina un mutex global fijo (<see cref="NombreMutex"/>), un registro de vuelos en
/// disco (<see cref="RegistroVuelos"/>, uno por corrida viva) y una marca de apply en curso
/// (<see cref="MarcaAplicacion"/>).
/// </summary>
public sealed class PuertaActualizacion
{
    /// <summary>
    /// Nombre del mutex global de la estación bajo el que se serializan la evaluación de la puerta,
    /// la toma del vuelo y la escritura de la marca de apply.
    /// </summary>
    public const string NombreMutex = @"Global\Cfdi.Update.Gate";

    private readonly RegistroVuelos _registro;
    private readonly MarcaAplicacion _marca;
    private readonly Func<TimeSpan, IDisposable?> _tomarPuerta;

    /// <summary>
    /// Inicializa la puerta con el registro de vuelos, la marca de apply en curso y la primitiva
    /// que toma la puerta global.
    /// </summary>
    /// <param name="registro">Registro de las corridas activas.</param>
    /// <param name="marca">Marca de apply en curso compartida por la estación.</param>
    /// <param name="tomarPuerta">Toma la puerta y devuelve su liberador, o nulo al vencer la espera.</param>
    public PuertaActualizacion(
        RegistroVuelos registro,
        MarcaAplicacion marca,
        Func<TimeSpan, IDisposable?> tomarPuerta)
    {
        ArgumentNullException.ThrowIfNull(registro);
        ArgumentNullException.ThrowIfNull(marca);
        ArgumentNullException.ThrowIfNull(tomarPuerta);
        _registro = registro;
        _marca = marca;
        _tomarPuerta = tomarPuerta;
    }

    /// <summary>
    /// Construye la composición de producción: carpeta de vuelos por defecto, marca en su ruta por
    /// defecto con un TTL de 5 minutos y el mutex global.
    /// </summary>
    /// <returns>Puerta de producción.</returns>
    public static PuertaActualizacion PorDefecto()
    {
        // The marker's TTL bounds how long a crashed apply can block invoice runs: 5 minutes after
        // its marker was written.
        return new PuertaActualizacion(
            new RegistroVuelos(RegistroVuelos.DirectorioPorDefecto()),
            new MarcaAplicacion(MarcaAplicacion.RutaPorDefecto(), () => DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5)),
            PuertaDeSistema(NombreMutex));
    }

    /// <summary>
    /// Decide bajo la puerta si una corrida puede avanzar: se rechaza si no se pudo tomar la puerta
    /// o si hay un apply en curso; si no, registra el vuelo de la corrida para que un apply paralelo
    /// la cuente como viva. Un fallo al registrar deja avanzar la corrida sin vuelo.
    /// </summary>
    /// <param name="pid">PID de la corrida.</param>
    /// <param name="versionInstalada">Versión local instalada, para interpretar la marca de apply.</param>
    /// <param name="espera">Tiempo máximo para tomar el mutex global.</param>
    /// <returns>Resultado con el vuelo tomado o con el motivo.</returns>
    public ResultadoVuelo RegistrarVuelo(int pid, string versionInstalada, TimeSpan espera)
    {
        // The gate is held only for the check and the registration; the returned flight outlives
        // it because it is not part of the using.
        try
        {
            using IDisposable? puerta = _tomarPuerta(espera);
            if (puerta is null)
            {
                // No se pudo tomar la puerta: la corrida no avanza.
                return new ResultadoVuelo(
                    false,
                    null,
                    "no se pudo tomar la puerta de actualización");
            }

            // Checking the marker and registering the flight under the same mutex means an apply
            // cannot reserve between the two steps.
            if (_marca.AplicacionEnCurso(versionInstalada))
            {
                return new ResultadoVuelo(false, null, "hay un apply de Velopack en curso");
            }

            // An exception from Registrar lands in the catch below, so the run proceeds with Vuelo
            // null and a non-empty Motivo.
            return new ResultadoVuelo(true, _registro.Registrar(pid), string.Empty);
        }
        catch (Exception ex)
        {
            // Un fallo de infraestructura no bloquea la corrida: avanza sin vuelo registrado.
            return new ResultadoVuelo(true, null, "no se pudo registrar el vuelo: " + ex.Message);
        }
    }

    /// <summary>
    /// Autoriza o rechaza un apply bajo la puerta: lo rechaza si hay vuelos vivos o una marca de
    /// apply vigente; si no, escribe la marca con la versión destino. Cualquier fallo es negativa.
    /// </summary>
    /// <param name="versionDestino">Versión que se publica en la marca antes de invocar a Velopack.</param>
    /// <param name="espera">Tiempo máximo para tomar el mutex global.</param>
    /// <returns>Reserva concedida o negativa con su motivo.</returns>
    public ReservaAplicacion ReservarAplicacion(string versionDestino, TimeSpan espera)
    {
        try
        {
            using IDisposable? puerta = _tomarPuerta(espera);
            if (puerta is null)
            {
                return new ReservaAplicacion(false, "no se pudo tomar la puerta de actualización");
            }

            // Flights are counted before the marker is written, and both happen under the mutex,
            // so a run registered just before this point always blocks the apply.
            int activos = _registro.VuelosActivos();
            if (activos > 0)
            {
                return new ReservaAplicacion(false, $"{activos} corrida(s) en vuelo");
            }

            // The stricter HayMarcaVigente is used here, so an unreadable but recent marker still
            // refuses a second apply.
            if (_marca.HayMarcaVigente())
            {
                return new ReservaAplicacion(false, "ya hay un apply de Velopack en curso en esta estación");
            }

            // If the write throws, the catch turns it into a refusal, so a granted reservation
            // always has its marker on disk.
            _marca.Escribir(versionDestino);
            return new ReservaAplicacion(true, string.Empty);
        }
        catch (Exception ex)
        {
            return new ReservaAplicacion(false, "fallo evaluando la puerta: " + ex.Message);
        }
    }

    /// <summary>
    /// Libera la reserva tomada por <see cref="ReservarAplicacion"/>: borra la marca sólo si sigue
    /// siendo de la versión indicada. Los fallos se ignoran.
    /// </summary>
    /// <param name="versionReservada">Versión de la reserva concedida.</param>
    public void LiberarReserva(string versionReservada)
    {
        try
        {
            _marca.Liberar(versionReservada);
        }
        catch (Exception)
        {
            // La liberación es best-effort: un fallo no debe tumbar al proceso.
        }
    }

    /// <summary>
    /// Construye la primitiva que toma un mutex con nombre del sistema. Si la espera vence devuelve
    /// nulo; un mutex abandonado se considera tomado; cualquier otro fallo se propaga.
    /// </summary>
    /// <param name="nombre">Nombre completo del mutex.</param>
    /// <returns>Primitiva que toma el mutex y devuelve su liberador.</returns>
    public static Func<TimeSpan, IDisposable?> PuertaDeSistema(string nombre)
    {
        return espera =>
        {
            // Each call opens its own handle to the named, machine-wide mutex; initiallyOwned is
            // false so that ownership comes only from WaitOne.
            Mutex mutex = new(initiallyOwned: false, nombre);
            try
            {
                // A timeout disposes the handle here because no liberator will exist to do it.
                if (!mutex.WaitOne(espera))
                {
                    mutex.Dispose();
                    return null;
                }
            }
            catch (AbandonedMutexException)
            {
                // El dueño anterior terminó sin liberarlo: la propiedad pasa a este hilo.
            }
            catch (Exception)
            {
                mutex.Dispose();
                throw;
            }
            return new LiberadorMutex(mutex);
        };
    }

    /// <summary>Liberador del mutex tomado.</summary>
    private sealed class LiberadorMutex : IDisposable
    {
        private readonly Mutex _mutex;

        /// <summary>Guarda el mutex ya tomado.</summary>
        /// <param name="mutex">Mutex tomado por este hilo.</param>
        public LiberadorMutex(Mutex mutex)
        {
            _mutex = mutex;
        }

        /// <summary>Libera y desecha el mutex, ignorando que ya no fuera de este hilo.</summary>
        public void Dispose()
        {
            try
            {
                // ReleaseMutex must run on the thread that acquired the mutex; otherwise it throws
                // ApplicationException, which is swallowed so that Dispose still closes the
                // handle.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Mutex ya soltado o no tomado por este hilo.
            }

            _mutex.Dispose();
        }
    }
}
