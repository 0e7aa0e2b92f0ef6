/*
 * Loads an ERP user by numeric key and logs that user's access to a named screen.
 */
using Cfdi.Core.Modelo;
namespace Cfdi.Core.Persistencia;
public interface IRepositorioUsuarioErp
{
    Task<UsuarioErp?> ObtenerPorClaveAsync(int clave, CancellationToken ct = default);
    Task RegistrarAccesoAsync(int clave, string pantalla, CancellationToken ct = default);
}
