namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Registro en disco del vuelo de cada corrida de la estación: cada corrida abre un archivo
/// <c>&lt;PID&gt;.lock</c> exclusivo que se borra al cerrarse, de modo que el vuelo vive mientras
/// el dueño mantenga abierto el archivo. <see cref="VuelosActivos"/> cuenta sólo los archivos cuyo
/// dueño sigue vivo y retira los huérfanos.
/// </summary>
public sealed class RegistroVuelos
{
    private readonly string _directorio;

    /// <summary>
    /// Inicializa el registro con el directorio que contiene los archivos de vuelo.
    /// </summary>
    /// <param name="directorio">Ruta no blanca del directorio de vuelos.</param>
    public RegistroVuelos(string directorio)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directorio);
        _directorio = directorio;
    }

    /// <summary>
    /// Directorio de vuelos por defecto: <c>en-vuelo</c> bajo la carpeta <c>Cfdi</c> del app-data
    /// local de la cuenta.
    /// </summary>
    /// <returns>Ruta resuelta contra <c>Environment.SpecialFolder.LocalApplicationData</c>.</returns>
    public static string DirectorioPorDefecto()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cfdi",
            "en-vuelo");
    }

    /// <summary>
    /// Toma el vuelo de la corrida <paramref name="pid"/>: crea el directorio y abre en exclusiva
    /// el archivo <c>&lt;PID&gt;.lock</c> con borrado al cerrar.
    /// </summary>
    /// <param name="pid">PID de la corrida.</param>
    /// <returns>Recurso cuyo cierre termina el vuelo.</returns>
    public IDisposable Registrar(int pid)
    {
        // The directory may have been removed since the last run, so it is recreated on every
        // registration.
        Directory.CreateDirectory(_directorio);
        // The file name is derived from the PID alone, so a PID reused by a later run maps to the
        // same file; FileMode.Create then truncates an orphan left behind.
        string ruta = Path.Combine(_directorio, pid + ".lock");

        // FileShare.None is what makes the flight detectable: as long as this stream stays open,
        // any probe fails with a sharing IOException.
        return new FileStream(
            ruta,
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1,
            FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Cuenta los vuelos cuyo dueño sigue vivo y borra, sin fallar, los archivos huérfanos.
    /// </summary>
    /// <returns>Número de vuelos vivos.</returns>
    public int VuelosActivos()
    {
        if (!Directory.Exists(_directorio))
        {
            return 0;
        }

        int vivos = 0;
        // Files that fail deletion are neither counted nor retried in this pass, so an orphan that
        // cannot be deleted does not block the apply.
        foreach (string ruta in Directory.EnumerateFiles(_directorio, "*.lock"))
        {
            if (TieneDueno(ruta))
            {
                vivos++;
                continue;
            }

            // Huérfano: el dueño ya no mantiene el archivo abierto; se retira.
            try
            {
                File.Delete(ruta);
            }
            catch (IOException)
            {
                // Bloqueado o ya ausente: se reevalúa en una pasada posterior.
            }
            catch (UnauthorizedAccessException)
            {
                // Sin permisos por ahora: se reevalúa en una pasada posterior.
            }
        }

        return vivos;
    }

    /// <summary>
    /// Indica si el vuelo tiene dueño: se intenta abrir el archivo en exclusiva; si la apertura
    /// falla por estar en uso, el dueño vive. Si se niega el acceso, se reintenta en sólo lectura;
    /// una segunda negativa también cuenta como vuelo vivo.
    /// </summary>
    /// <param name="ruta">Ruta del archivo <c>&lt;PID&gt;.lock</c>.</param>
    /// <returns><see langword="true"/> si el archivo sigue retenido por su dueño.</returns>
    private static bool TieneDueno(string ruta)
    {
        try
        {
            using FileStream sonda = new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (FileNotFoundException)
        {
            // La corrida cerró entre la enumeración y la apertura.
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            // El directorio ya no existe: no hay vuelos vivos.
            return false;
        }
        catch (IOException)
        {
            // Archivo en uso: la corrida sigue en vuelo.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Sin acceso de escritura: se prueba en sólo lectura.
            try
            {
                using FileStream sondaLectura = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Sin ninguna prueba posible: se cuenta como vivo.
                return true;
            }

            // A read-only open succeeding means no one holds the file exclusively, so the flight
            // is an orphan.
            return false;
        }
    }
}
