namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Impuesto</c> embebido completo.
/// </summary>
public sealed class CatalogoImpuesto : CatalogoBase, ICatalogoImpuesto
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoImpuesto()
        : base("c_Impuesto", "Cfdi.Core.Catalogos.Resources.c_Impuesto.json", esCompleto: true)
    {
    }
}
