namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_UnidadAduana</c> embebido completo.
/// </summary>
public sealed class CatalogoUnidadAduana : CatalogoBase, ICatalogoUnidadAduana
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoUnidadAduana()
        : base("c_UnidadAduana", "Cfdi.Core.Catalogos.Resources.c_UnidadAduana.json", esCompleto: true)
    {
    }
}
