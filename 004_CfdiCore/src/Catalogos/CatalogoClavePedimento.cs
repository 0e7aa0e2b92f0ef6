namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_ClavePedimento</c> embebido completo.
/// </summary>
public sealed class CatalogoClavePedimento : CatalogoBase, ICatalogoClavePedimento
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoClavePedimento()
        : base("c_ClavePedimento", "Cfdi.Core.Catalogos.Resources.c_ClavePedimento.json", esCompleto: true)
    {
    }
}
