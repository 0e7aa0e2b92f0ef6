namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_INCOTERM</c> embebido completo.
/// </summary>
public sealed class CatalogoIncoterm : CatalogoBase, ICatalogoIncoterm
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoIncoterm()
        : base("c_INCOTERM", "Cfdi.Core.Catalogos.Resources.c_INCOTERM.json", esCompleto: true)
    {
    }
}
