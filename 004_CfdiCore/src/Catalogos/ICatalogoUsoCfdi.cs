namespace Cfdi.Core.Catalogos;

/// <summary>
/// Adds the person-type and compatible-regime lookups used for cross-checks.
/// </summary>
public interface ICatalogoUsoCfdi : ICatalogoSat
{
    /// <summary>
    /// Devuelve el tipo de persona (Fisica / Moral / Ambas) aplicable al uso
    /// indicado, o null si la clave no existe.
    /// </summary>
    string? AplicaA(string clave);

    /// <summary>
    /// Devuelve los regímenes fiscales del receptor compatibles con la clave de uso,
    /// o null si la clave no existe.
    /// </summary>
    IReadOnlyList<string>? RegimenesReceptor(string clave);
}
