/*
 * Loads the embedded c_ClaveProdServ catalog; the two-argument base constructor leaves EsCompleto
 * false.
 */
namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_ClaveProdServ</c> embebido.
/// </summary>
public sealed class CatalogoProductoServicio : CatalogoBase, ICatalogoProductoServicio
{
    public CatalogoProductoServicio()
        : base("c_ClaveProdServ", "Cfdi.Core.Catalogos.Resources.c_ClaveProdServ.json")
    {
    }
}
