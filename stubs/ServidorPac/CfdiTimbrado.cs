// Part of the PAC/SAT stand-in: one CFDI it stamped, and its cancellation once requested: at once,
// or, where SAT asks for the receiver's acceptance, in process until the receiver answers or the
// 72 hours lapse.
using System.Text.Json.Serialization;

namespace ServidorPac;

/// <summary>Un CFDI timbrado por el stand-in y, si se pidió su cancelación, en qué va.</summary>
public sealed record CfdiTimbrado(
    string Uuid,
    string SelloCfd,
    string RfcEmisor,
    string RfcReceptor,
    decimal Total,
    string Xml,
    bool Pruebas,
    DateTime FechaTimbrado,
    string? Motivo = null,
    DateTime? FechaCancelacion = null,
    bool ConAceptacion = false,
    DateTime? FechaSolicitud = null,
    string? EstatusSolicitud = null)
{
    public const string EnProceso = "En proceso";

    /// <summary>Horas que tiene el receptor para responder; sin respuesta, el SAT la cancela.</summary>
    public const int HorasPlazoReceptor = 72;

    [JsonIgnore]
    private bool PlazoVencido => EstatusSolicitud == EnProceso && DateTime.Now >= FechaSolicitud?.AddHours(HorasPlazoReceptor);

    /// <summary>Estado ante el SAT: Vigente o Cancelado.</summary>
    [JsonIgnore]
    public string Estado => FechaCancelacion is not null || PlazoVencido ? "Cancelado" : "Vigente";

    /// <summary>Estatus de la cancelación; null mientras no se ha pedido.</summary>
    [JsonIgnore]
    public string? EstatusCancelacion => PlazoVencido ? "Plazo vencido" : EstatusSolicitud;

    [JsonIgnore]
    public string EsCancelable => ConAceptacion ? "Cancelable con aceptación" : "Cancelable sin aceptación";

    /// <summary>
    /// Como el SAT: un ingreso de más de 1,000.00 pesos (Total × TipoCambio) a un receptor que no es
    /// el genérico nacional ni el extranjero se cancela con aceptación del receptor.
    /// </summary>
    public static bool RequiereAceptacion(string tipoDeComprobante, decimal totalEnPesos, string rfcReceptor)
        => tipoDeComprobante == "I" && totalEnPesos > 1000m && rfcReceptor is not ("XAXX010101000" or "XEXX010101000");
}
