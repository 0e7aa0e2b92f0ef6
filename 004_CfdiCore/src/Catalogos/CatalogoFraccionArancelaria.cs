namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_FraccionArancelaria</c> embebido completo.
/// </summary>
public sealed class CatalogoFraccionArancelaria : CatalogoBase, ICatalogoFraccionArancelaria
{
    /// <summary>
    /// Declared complete. Umt returns null for an unknown fraction.
    /// </summary>
    public CatalogoFraccionArancelaria()
        : base("c_FraccionArancelaria", "Cfdi.Core.Catalogos.Resources.c_FraccionArancelaria.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Devuelve la unidad de medida (campo <c>Umt</c>) de la fracción, o null si no
    /// se encuentra.
    /// </summary>
    public string? Umt(string clave) => Lookup(clave)?.Umt;
}
