/*
 * Holds the ambient tenant connection string and client code, which Establecer sets together;
 * Sembrado is exposed beside them.
 */
namespace Cfdi.Core.Persistencia;
public interface IContextoConexionTenant
{
    string CadenaConexion { get; }
    string CodigoCliente { get; }
    bool Sembrado { get; }
    void Establecer(string cadenaConexion, string codigoCliente);
}
