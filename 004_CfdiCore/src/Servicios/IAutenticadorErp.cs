/*
 * Authenticates an ERP user asynchronously by numeric key and password.
 */
namespace Cfdi.Core.Servicios;
public interface IAutenticadorErp
{
    Task<ResultadoAutenticacion> AutenticarAsync(int clave, string contrasena, CancellationToken ct = default);
}
