// Part of the PAC/SAT stand-in: its own log file, one line per request it answered; the local-service
// replacement serves this file's newest lines by default.
namespace ServidorPac;

/// <summary>Bitácora en disco del stand-in.</summary>
public sealed class Bitacora
{
    private readonly string _ruta;
    private readonly object _candado = new();

    public Bitacora(OpcionesServidorPac opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        Directory.CreateDirectory(opciones.DirectorioDatos);
        _ruta = opciones.RutaBitacora;
    }

    public void Escribir(string linea)
    {
        lock (_candado)
            File.AppendAllText(_ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {linea}{Environment.NewLine}");
    }
}
