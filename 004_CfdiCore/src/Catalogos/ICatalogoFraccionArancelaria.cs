namespace Cfdi.Core.Catalogos;

/// <summary>
/// Adds only the Umt lookup to ICatalogoSat.
/// </summary>
public interface ICatalogoFraccionArancelaria : ICatalogoSat
{
    /// <summary>
    /// Devuelve la unidad de medida SAT de la fracción, o null si no se encuentra.
    /// </summary>
    string? Umt(string clave);
}
