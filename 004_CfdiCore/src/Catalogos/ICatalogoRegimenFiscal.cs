namespace Cfdi.Core.Catalogos;

/// <summary>
/// Adds the person-type lookup for cross-checking regimes.
/// </summary>
public interface ICatalogoRegimenFiscal : ICatalogoSat
{
    /// <summary>
    /// Devuelve el tipo de persona (Fisica / Moral / Ambas) aceptado por
    /// <paramref name="clave"/> o null si la clave no existe en el catálogo.
    /// </summary>
    string? AplicaA(string clave);
}
