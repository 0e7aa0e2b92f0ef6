namespace Cfdi.Core.Catalogos;

/// <summary>
/// Municipio keys are composite, so callers with separate parts should use ExisteEnEstado.
/// </summary>
public interface ICatalogoMunicipio : ICatalogoSat
{
    /// <summary>
    /// Devuelve la clave de estado donde vive el municipio (clave compuesta
    /// <c>{Estado}:{Municipio}</c>) o null si no se encuentra.
    /// </summary>
    string? Estado(string claveCompuesta);

    /// <summary>
    /// Indica si el municipio existe en el estado indicado. Convenience para las
    /// validaciones de domicilio fiscal.
    /// </summary>
    bool ExisteEnEstado(string estado, string municipio);
}
