using System.Collections.Generic;
namespace Cfdi.Core.Modelo;

/// <summary>
/// Registro de un envío bloqueado por una verificación fatal.
/// </summary>
public sealed record BloqueoFatalDto(
    TipoComprobante Tipo,
    int Folio,
    string Rfc,
    IReadOnlyList<string> CodigosFatal,
    PasadaValidacion Pasada);
