using System.Diagnostics;
using System.Globalization;

namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>
/// Un intento de transmisión: mide su duración y si llegó a enviar el sobre; al cerrarse anota una
/// sola vez su renglón en la bitácora.
/// </summary>
internal sealed class IntentoTransmision
{
    readonly BitacoraTransmision _bitacora;
    readonly int _numero;
    readonly Stopwatch _reloj = Stopwatch.StartNew();
    int _seEnvio;
    int _cerrado;

    internal IntentoTransmision(BitacoraTransmision bitacora, int numero)
    {
        _bitacora = bitacora;
        _numero = numero;
    }

    public bool SeEnvioAlgo => Volatile.Read(ref _seEnvio) != 0;

    /// <summary>Lo marca el <see cref="ContenidoObservado"/> al instante real en que el sobre empieza a salir.</summary>
    public void MarcarEnvio()
    {
        Volatile.Write(ref _seEnvio, 1);
        // Also marks the whole log, so SeEnvioAlgo on the log is true if any attempt sent.
        _bitacora.MarcarEnvio();
    }

    public void Cerrar(Exception? falla = null)
    {
        // Only the first Cerrar writes a line; later calls, including ones racing on other
        // threads, are ignored.
        if (Interlocked.Exchange(ref _cerrado, 1) != 0)
        {
            return;
        }

        // The invariant culture always gives a dot as the decimal separator, e.g. "2.3s".
        string duracion = _reloj.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        _bitacora.Anotar($"{_numero}:{BitacoraTransmision.DescribirFase(falla, SeEnvioAlgo)} {duracion}s {(SeEnvioAlgo ? "envio" : "sin-envio")}");
    }
}
