namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Pais</c> embebido completo.
/// </summary>
public sealed class CatalogoPais : CatalogoBase, ICatalogoPais
{
    /// <summary>
    /// Declared complete; nothing beyond the base.
    /// </summary>
    public CatalogoPais()
        : base("c_Pais", "Cfdi.Core.Catalogos.Resources.c_Pais.json", esCompleto: true)
    {
    }
}
