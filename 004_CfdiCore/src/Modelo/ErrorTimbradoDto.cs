/*
 * Immutable record pairing a folio with a process type, classification and message.
 */
namespace Cfdi.Core.Modelo;

public sealed record ErrorTimbradoDto(
    int Folio,
    string TipoProceso,
    string Clasificacion,
    string Mensaje);
