namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Periodicidad</c> embebido completo.
/// </summary>
public sealed class CatalogoPeriodicidad : CatalogoBase, ICatalogoPeriodicidad
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoPeriodicidad()
        : base("c_Periodicidad", "Cfdi.Core.Catalogos.Resources.c_Periodicidad.json", esCompleto: true)
    {
    }
}
