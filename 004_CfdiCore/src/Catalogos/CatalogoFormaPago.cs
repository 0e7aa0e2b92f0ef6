/*
 * Loads the embedded c_FormaPago catalog, declared complete, and reads account patterns from
 * entries found by key.
 */
namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_FormaPago</c> embebido completo.
/// </summary>
public sealed class CatalogoFormaPago : CatalogoBase, ICatalogoFormaPago
{
    public CatalogoFormaPago()
        : base("c_FormaPago", "Cfdi.Core.Catalogos.Resources.c_FormaPago.json", esCompleto: true)
    {
    }

    /// <summary>
    /// Null for an unknown or null key.
    /// </summary>
    public string? PatronCuentaOrdenante(string clave) => Lookup(clave)?.PatronCuentaOrdenante;

    public string? PatronCuentaBeneficiario(string clave) => Lookup(clave)?.PatronCuentaBeneficiario;
}
