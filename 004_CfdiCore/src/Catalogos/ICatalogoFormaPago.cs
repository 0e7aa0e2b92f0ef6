/*
 * Adds per-key account pattern lookups to the c_FormaPago catalog contract.
 */
namespace Cfdi.Core.Catalogos;

public interface ICatalogoFormaPago : ICatalogoSat
{
    string? PatronCuentaOrdenante(string clave);

    string? PatronCuentaBeneficiario(string clave);
}
