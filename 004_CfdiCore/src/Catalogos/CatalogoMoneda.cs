namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_Moneda</c> embebido completo.
/// </summary>
public sealed class CatalogoMoneda : CatalogoBase, ICatalogoMoneda
{
    /// <summary>
    /// Declared complete, so EsCompleto is true.
    /// </summary>
    public CatalogoMoneda()
        : base("c_Moneda", "Cfdi.Core.Catalogos.Resources.c_Moneda.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Null both when the currency is unknown and when its entry has no decimal count.
    /// </summary>
    public int? Decimales(string clave) => Lookup(clave)?.Decimales;
}
