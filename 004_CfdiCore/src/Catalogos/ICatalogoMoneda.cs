namespace Cfdi.Core.Catalogos;

/// <summary>
/// Adds only the decimals lookup to ICatalogoSat.
/// </summary>
public interface ICatalogoMoneda : ICatalogoSat
{
    /// <summary>
    /// Devuelve la cantidad de decimales SAT de la moneda o null si no se encuentra.
    /// </summary>
    int? Decimales(string clave);
}
