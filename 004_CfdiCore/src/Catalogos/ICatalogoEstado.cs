namespace Cfdi.Core.Catalogos;

/// <summary>
/// Adds only the country lookup to ICatalogoSat.
/// </summary>
public interface ICatalogoEstado : ICatalogoSat
{
    /// <summary>
    /// Devuelve el código de país que agrupa a <paramref name="clave"/> o null si no se encuentra.
    /// </summary>
    string? Pais(string clave);
}
