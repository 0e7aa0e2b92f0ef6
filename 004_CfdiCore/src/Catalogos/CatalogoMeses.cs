namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Meses</c> embebido completo.
/// </summary>
public sealed class CatalogoMeses : CatalogoBase, ICatalogoMeses
{
    /// <summary>
    /// Declared complete; nothing beyond the base.
    /// </summary>
    public CatalogoMeses()
        : base("c_Meses", "Cfdi.Core.Catalogos.Resources.c_Meses.json", esCompleto: true)
    {
    }
}
