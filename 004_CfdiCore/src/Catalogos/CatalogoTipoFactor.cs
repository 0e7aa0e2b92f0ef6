namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_TipoFactor</c> embebido completo.
/// </summary>
public sealed class CatalogoTipoFactor : CatalogoBase, ICatalogoTipoFactor
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoTipoFactor()
        : base("c_TipoFactor", "Cfdi.Core.Catalogos.Resources.c_TipoFactor.json", esCompleto: true)
    {
    }
}
