using Cfdi.Core.Pac;

namespace Cfdi.Pac.Edicom.Diagnostico;

/// <summary>
/// Qué se canceló, cuántas veces se le pidió al PAC y cómo contestó cada intento: el material para
/// diagnosticar un rechazo de cancelación.
/// </summary>
/// <remarks>
/// La petición se guarda con los secretos ya redactados; del PFX solo se conserva su huella.
/// </remarks>
public sealed class ExpedienteCancelacion
{
    /// <summary>
    /// Attempts are only added through AbrirIntento, which keeps their numbers consecutive from 1.
    /// </summary>
    readonly List<IntentoCancelacion> _intentos = [];

    /// <summary>
    /// The envelope is expected to arrive already redacted; this constructor stores it as given.
    /// </summary>
    public ExpedienteCancelacion(
        SolicitudCancelacion solicitud,
        string envelopeRedactado,
        string huellaPfx)
    {
        ArgumentNullException.ThrowIfNull(solicitud);

        Uuid = solicitud.Uuid;
        RfcEmisor = solicitud.RfcEmisor;
        RfcReceptor = solicitud.RfcReceptor;
        Total = solicitud.Total;
        Motivo = solicitud.Motivo;
        FolioSustitucion = solicitud.FolioSustitucion;
        EsAmbientePruebas = solicitud.EsAmbientePruebas;
        EnvelopeRedactado = envelopeRedactado;
        HuellaPfx = huellaPfx;
    }

    public string Uuid { get; }

    public string RfcEmisor { get; }

    public string? RfcReceptor { get; }

    public decimal Total { get; }

    public string Motivo { get; }

    public string? FolioSustitucion { get; }

    public bool EsAmbientePruebas { get; }

    /// <summary>La petición, igual en todos los intentos, con los secretos reemplazados por "[redactado]".</summary>
    public string EnvelopeRedactado { get; }

    /// <summary>Huella del PFX: identifica el certificado usado sin guardar el certificado en sí.</summary>
    public string HuellaPfx { get; }

    public IReadOnlyList<IntentoCancelacion> Intentos => _intentos;

    /// <summary>Indica que el PAC contestó, pero sin aceptar la cancelación.</summary>
    public bool ResultadoNoAceptado { get; set; }

    /// <summary>
    /// An attempt left unclosed counts as a rejection, so an attempt cut off midway still makes the
    /// file worth keeping.
    /// </summary>
    public bool HuboRechazo => _intentos.Any(i => i.Rechazado);

    /// <summary>
    /// The file is kept when any attempt was rejected or when the caller flags the final result as
    /// not accepted, even if every attempt got a response.
    /// </summary>
    public bool MereceArchivarse => HuboRechazo || ResultadoNoAceptado;

    public IntentoCancelacion AbrirIntento()
    {
        // Numbering starts at 1 and follows the order in which attempts are opened.
        IntentoCancelacion intento = new(_intentos.Count + 1);
        _intentos.Add(intento);
        return intento;
    }
}
