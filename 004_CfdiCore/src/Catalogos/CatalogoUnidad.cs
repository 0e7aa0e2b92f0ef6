namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_ClaveUnidad</c> embebido.
/// </summary>
public sealed class CatalogoUnidad : CatalogoBase, ICatalogoUnidad
{
    /// <summary>
    /// Uses the overload without esCompleto, so EsCompleto is false.
    /// </summary>
    public CatalogoUnidad()
        : base("c_ClaveUnidad", "Cfdi.Core.Catalogos.Resources.c_ClaveUnidad.json")
    {
    }
}
