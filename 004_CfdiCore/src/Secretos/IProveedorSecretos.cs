/*
 * Returns a secret value looked up by its name.
 */
namespace Cfdi.Core.Secretos;
public interface IProveedorSecretos
{
    string Obtener(string nombre);
}
