/*
 * Holds one labelled text value as an immutable record compared by value.
 */
namespace Cfdi.Core.Modelo;

public sealed record CampoErp(string Etiqueta, string Valor);
