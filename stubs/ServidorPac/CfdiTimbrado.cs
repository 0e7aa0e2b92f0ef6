// Part of the PAC/SAT stand-in: one CFDI it stamped, and its cancellation once recorded.
using System.Text.Json.Serialization;

namespace ServidorPac;

/// <summary>Un CFDI timbrado por el stand-in y, si se canceló, cuándo y con qué motivo.</summary>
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
    DateTime? FechaCancelacion = null)
{
    /// <summary>Estado ante el SAT: Vigente o Cancelado.</summary>
    [JsonIgnore]
    public string Estado => FechaCancelacion is null ? "Vigente" : "Cancelado";

    /// <summary>Estatus de la cancelación; null mientras está vigente.</summary>
    [JsonIgnore]
    public string? EstatusCancelacion => FechaCancelacion is null ? null : "Cancelado sin aceptación";

    /// <summary>Todo CFDI de este stand-in se cancela sin aceptación del receptor.</summary>
    [JsonIgnore]
    public string EsCancelable => "Cancelable sin aceptación";
}
