using Cfdi.Core.Configuracion;
namespace Cfdi.Core.Persistencia;
public interface IProveedorConfiguracionEmpresa
{
    /// <summary>
    /// Resolves by RFC; ObtenerPorComercialAsync skips the RFC lookup.
    /// </summary>
    Task<ConfiguracionEmpresa> ObtenerAsync(string rfc, CancellationToken ct = default);
    /// <summary>Resuelve la empresa emisora directo por su <c>Comercial</c>, sin pasar por el RFC.</summary>
    Task<ConfiguracionEmpresa> ObtenerPorComercialAsync(int comercial, CancellationToken ct = default);
}
