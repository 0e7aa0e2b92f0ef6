namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_ObjetoImp</c> embebido completo.
/// </summary>
public sealed class CatalogoObjetoImp : CatalogoBase, ICatalogoObjetoImp
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoObjetoImp()
        : base("c_ObjetoImp", "Cfdi.Core.Catalogos.Resources.c_ObjetoImp.json", esCompleto: true)
    {
    }
}
