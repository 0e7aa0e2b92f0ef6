using Microsoft.Extensions.Configuration;

namespace Cfdi.Core.Secretos;

/// <summary>
/// Proveedor basado en <see cref="IConfiguration"/>. Lee la clave
/// <c>Secretos:&lt;nombre&gt;</c> de las fuentes configuradas por el
/// caller (appsettings.json, env vars, user-secrets, lo que tenga).
/// </summary>
public sealed class ProveedorSecretosConfiguracion : IProveedorSecretos
{
    private readonly IConfiguration _configuracion;

    public ProveedorSecretosConfiguracion(IConfiguration configuracion)
    {
        ArgumentNullException.ThrowIfNull(configuracion);
        _configuracion = configuracion;
    }

    public string? Obtener(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return null;

        // Because IConfiguration uses ':' as its separator, a name with ':' maps into nested
        // sections.
        string? valor = _configuracion[$"Secretos:{nombre}"];
        // Empty values become null so the composite provider falls through to the next source.
        return string.IsNullOrEmpty(valor) ? null : valor;
    }
}
