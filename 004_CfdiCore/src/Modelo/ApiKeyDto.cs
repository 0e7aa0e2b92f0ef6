/*
 * Immutable record of an API key's stored hash, salt and iteration count.
 */
namespace Cfdi.Core.Modelo;

public sealed record ApiKeyDto(
    int Id,
    string Descripcion,
    byte[] HashKey,
    byte[] SaltKey,
    int Iteraciones,
    bool Activa);
