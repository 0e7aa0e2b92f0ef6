using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Marca entre procesos en la superficie compartida de la estación: la bandera que dice «un apply
/// de Velopack está en curso». Es un JSON con la versión destino y el instante UTC, guardado en
/// <see cref="RutaPorDefecto"/>, fuera de las carpetas de instalación de Velopack. Un campo que
/// supera el TTL deja de contar como apply en curso.
/// </summary>
public sealed class MarcaAplicacion
{
    private readonly string _ruta;
    private readonly Func<DateTimeOffset> _ahora;
    private readonly TimeSpan _ttl;

    /// <summary>
    /// Inicializa la marca con su archivo, el reloj que la vigila y la frescura máxima durante la
    /// cual un JSON previo todavía da por hecho que un apply está en curso.
    /// </summary>
    /// <param name="ruta">Ruta no blanca del archivo JSON de la bandera.</param>
    /// <param name="ahora">Reloj con el que se mide la edad del campo.</param>
    /// <param name="ttl">Frescura máxima de un campo vivo.</param>
    public MarcaAplicacion(string ruta, Func<DateTimeOffset> ahora, TimeSpan ttl)
    {
        // A blank path would make every check resolve against an unintended location, so it is
        // rejected at construction.
        ArgumentException.ThrowIfNullOrWhiteSpace(ruta);
        ArgumentNullException.ThrowIfNull(ahora);
        _ruta = ruta;
        _ahora = ahora;
        // The TTL is not validated; a zero or negative TTL makes every existing marker count as
        // expired.
        _ttl = ttl;
    }

    /// <summary>
    /// Ruta del archivo JSON de la bandera en la estación: <c>aplicando.json</c> bajo la carpeta
    /// <c>Cfdi</c> del app-data local de la cuenta.
    /// </summary>
    /// <returns>Ruta resuelta contra <c>Environment.SpecialFolder.LocalApplicationData</c>.</returns>
    public static string RutaPorDefecto()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cfdi",
            "aplicando.json");
    }

    /// <summary>
    /// Escribe el campo con la versión destino y el instante UTC actual. Crea el directorio
    /// contenedor cuando falta y propaga los fallos de E/S o permisos al llamador.
    /// </summary>
    /// <param name="versionDestino">Versión que el apply intenta instalar.</param>
    public void Escribir(string versionDestino)
    {
        // GetDirectoryName returns null or empty for a bare file name, in which case the current
        // directory is used and nothing is created.
        string? carpeta = Path.GetDirectoryName(_ruta);
        if (!string.IsNullOrEmpty(carpeta))
        {
            Directory.CreateDirectory(carpeta);
        }

        // The "O" round-trip format with the invariant culture keeps the timestamp parseable by
        // TryParse below on any machine locale, for example 2024-01-01T10:00:00.0000000Z.
        string contenido = JsonSerializer.Serialize(
            new Contenido(versionDestino, _ahora().UtcDateTime.ToString("O", CultureInfo.InvariantCulture)));
        // WriteAllText replaces any previous marker, so the last writer's version and instant win.
        File.WriteAllText(_ruta, contenido);
    }

    /// <summary>
    /// Diagnostica un campo previo junto con la versión local y lo conserva únicamente cuando la
    /// versión destino todavía no es la instalada y sigue dentro del TTL. Todo campo nulo, vacío,
    /// corrompido o vencido se retira para que la superficie compartida no bloquee indefinidamente.
    /// </summary>
    /// <param name="versionInstalada">Versión local instalada; nulo o vacío si se desconoce.</param>
    /// <returns><see langword="true"/> si otro proceso tiene un campo vivo.</returns>
    public bool AplicacionEnCurso(string? versionInstalada)
    {
        // Unlike HayMarcaVigente, every unreadable or doubtful case here answers false, so an
        // invoice run is blocked only by a marker that is readable, complete, not yet installed
        // and fresh.
        if (!File.Exists(_ruta))
        {
            return false;
        }

        Contenido? campo;
        try
        {
            campo = JsonSerializer.Deserialize<Contenido>(File.ReadAllText(_ruta));
        }
        catch (IOException)
        {
            // El archivo se vio pero falló la lectura: no se puede dar por confirmado el apply.
            return false;
        }
        catch (JsonException)
        {
            // Campo corrompido o contrato ajeno: ya no sirve de confirmación y se retira.
            Borrar();
            return false;
        }

        if (campo is null || string.IsNullOrWhiteSpace(campo.Version))
        {
            // Contrato incompleto: se retira y se sigue con el ciclo normal.
            Borrar();
            return false;
        }

        // An unknown installed version skips this check, so the marker then survives until its TTL
        // runs out.
        if (!string.IsNullOrWhiteSpace(versionInstalada) &&
            string.Equals(campo.Version, versionInstalada, StringComparison.Ordinal))
        {
            // El campo ya no tiene nada que confirmar: la versión destino es la instalada.
            Borrar();
            return false;
        }

        // AssumeUniversal plus AdjustToUniversal read an offset-less timestamp as UTC instead of
        // local time.
        if (!DateTimeOffset.TryParse(
            campo.Utc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset marcada))
        {
            Borrar();
            return false;
        }

        // Expiry is inclusive: with a 5-minute TTL, a marker written at 10:00:00 stops counting
        // exactly at 10:05:00.
        if (_ahora() - marcada >= _ttl)
        {
            // Campo vencido: recuperación por diseño, no error.
            Borrar();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Borra el campo si sigue siendo de la reserva indicada. Si otro proceso volvió a reservar con
    /// otra versión, el campo se deja intacto. Un archivo ilegible tampoco se toca.
    /// </summary>
    /// <param name="versionReservada">Versión que este proceso reservó en la puerta.</param>
    public void Liberar(string versionReservada)
    {
        // Only the version this process reserved may remove the marker, so a blank version can
        // never match and nothing is touched.
        if (string.IsNullOrWhiteSpace(versionReservada))
        {
            return;
        }

        if (!File.Exists(_ruta))
        {
            return;
        }

        Contenido? campo;
        try
        {
            // Unlike AplicacionEnCurso, a corrupt marker is left in place here; its removal is
            // left to the other readers or to TTL expiry.
            campo = JsonSerializer.Deserialize<Contenido>(File.ReadAllText(_ruta));
        }
        catch (IOException)
        {
            return;
        }
        catch (JsonException)
        {
            return;
        }

        if (campo is null)
        {
            return;
        }

        // Ordinal comparison: "1.2.0" and "1.2" are different reservations.
        if (!string.Equals(campo.Version, versionReservada, StringComparison.Ordinal))
        {
            return;
        }

        Borrar();
    }

    /// <summary>
    /// Indica si hay una marca vigente sin consumirla. Un campo legible vale mientras no venza el
    /// TTL; si el archivo existe pero no se puede leer o interpretar, decide la edad del archivo.
    /// </summary>
    /// <returns><see langword="true"/> si hay una marca dentro del TTL.</returns>
    public bool HayMarcaVigente()
    {
        // This is the apply-side check, so it errs toward "in progress": any doubt falls back to
        // the file's age instead of clearing the marker.
        if (!File.Exists(_ruta))
        {
            return false;
        }

        Contenido? campo;
        try
        {
            campo = JsonSerializer.Deserialize<Contenido>(File.ReadAllText(_ruta));
        }
        catch (IOException)
        {
            // No se pudo leer el campo: decide la edad del archivo.
            return SigueVigentePorEdadDeArchivo();
        }
        catch (JsonException)
        {
            return SigueVigentePorEdadDeArchivo();
        }

        if (campo is null || string.IsNullOrWhiteSpace(campo.Version))
        {
            // Contrato incompleto: decide la edad del archivo.
            return SigueVigentePorEdadDeArchivo();
        }

        if (!DateTimeOffset.TryParse(
            campo.Utc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset marcada))
        {
            return SigueVigentePorEdadDeArchivo();
        }

        // Unlike AplicacionEnCurso, an expired marker is reported but not deleted; the next
        // Escribir overwrites it.
        return _ahora() - marcada < _ttl;
    }

    /// <summary>
    /// Respaldo de <see cref="HayMarcaVigente"/> cuando la ruta existe pero su JSON no se puede
    /// interpretar: el archivo cuenta como marca vigente mientras su última escritura esté dentro
    /// del TTL.
    /// </summary>
    /// <returns><see langword="true"/> si la edad del archivo no venció o no se pudo consultar.</returns>
    private bool SigueVigentePorEdadDeArchivo()
    {
        try
        {
            // A file that vanished after the Exists check yields the documented placeholder time
            // of 1601 from GetLastWriteTimeUtc, which is far past any TTL and so reads as expired.
            DateTime escrito = File.GetLastWriteTimeUtc(_ruta);
            return _ahora() - escrito < _ttl;
        }
        catch (IOException)
        {
            // No se pudo consultar la fecha: se asume vigente.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Borra el archivo de la marca ignorando los fallos de E/S y de permisos.
    /// </summary>
    private void Borrar()
    {
        // Deletion failures are swallowed so that a check never throws; a marker that stays behind
        // is handled by the next pass or by its TTL.
        try
        {
            File.Delete(_ruta);
        }
        catch (IOException)
        {
            // Bloqueado por otro proceso: se reintenta en la siguiente pasada.
        }
        catch (UnauthorizedAccessException)
        {
            // Sin permisos por ahora: se reintenta en la siguiente pasada.
        }
    }

    /// <summary>Contenido del JSON de la marca; los nombres fijan el formato del archivo.</summary>
    /// <param name="Version">Versión destino, comparada de forma ordinal.</param>
    /// <param name="Utc">Instante UTC de la escritura en formato ISO 8601.</param>
    private sealed record Contenido(string Version, string Utc);
}
