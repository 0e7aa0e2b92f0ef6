namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>
/// Un intento del envío de cancelación, registrado aparte: su inicio, duración, estado HTTP,
/// encabezados, cuerpo de la respuesta o la falla que impidió obtenerla.
/// </summary>
public sealed class IntentoCancelacion
{
    /// <summary>
    /// The stopwatch starts at construction, so the duration covers everything from opening the
    /// attempt to its first record.
    /// </summary>
    readonly System.Diagnostics.Stopwatch _cronometro = System.Diagnostics.Stopwatch.StartNew();

    internal IntentoCancelacion(int numero)
    {
        Numero = numero;
        // Start time uses local wall-clock time, while the duration comes from the stopwatch and
        // is unaffected by clock changes.
        Inicio = DateTimeOffset.Now;
    }

    public int Numero { get; }

    public DateTimeOffset Inicio { get; }

    public long DuracionMs { get; private set; }

    public int? HttpStatus { get; private set; }

    /// <summary>Los encabezados de la respuesta en un solo renglón.</summary>
    public string? Encabezados { get; private set; }

    public string? Cuerpo { get; private set; }

    public string? Falla { get; private set; }

    // Cerrado: se anotó una respuesta o una falla.
    public bool Cerrado => HttpStatus != null || Falla != null;

    // Rechazado: sin cerrar, con falla, o con un estado HTTP de 500 o más.
    public bool Rechazado => !Cerrado || Falla != null || HttpStatus >= 500;

    /// <summary>
    /// Calling this again overwrites the earlier status, body and duration; it does not clear an
    /// existing Falla.
    /// </summary>
    public void Anotar(int httpStatus, string? encabezados, string? cuerpo)
    {
        HttpStatus = httpStatus;
        Encabezados = encabezados;
        Cuerpo = cuerpo;
        DuracionMs = _cronometro.ElapsedMilliseconds;
    }

    /// <summary>Excepción sin respuesta (por ejemplo, no se abrió la conexión): se registra el tipo y el mensaje.</summary>
    public void AnotarFalla(Exception ex)
    {
        Falla = $"{ex.GetType().Name}: {ex.Message}";
        DuracionMs = _cronometro.ElapsedMilliseconds;
    }
}
