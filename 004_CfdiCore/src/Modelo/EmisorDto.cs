/*
 * Immutable record holding an issuer's Rfc, Nombre and RegimenFiscal strings, compared by value.
 */
namespace Cfdi.Core.Modelo;

public sealed record EmisorDto(string Rfc, string Nombre, string RegimenFiscal);
