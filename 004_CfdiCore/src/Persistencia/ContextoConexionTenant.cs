using System;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementación scoped (uno por request): guarda la cadena de conexión y el código
/// del cliente sembrados para la petición en curso.
/// </summary>
public sealed class ContextoConexionTenant : IContextoConexionTenant
{
    private string? _cadenaConexion;
    private string? _codigoCliente;

    /// <inheritdoc/>
    public string? CadenaConexion => _cadenaConexion;

    /// <inheritdoc/>
    public string? CodigoCliente => _codigoCliente;
    /// <inheritdoc/>
    public bool Sembrado { get; private set; }

    /// <inheritdoc/>
    public void Establecer(string cadenaConexion, string? codigoCliente)
    {
        // A blank string is rejected here. Otherwise Sembrado would turn true and ResolverCadena
        // would fail later, without falling back to configuration.
        if (string.IsNullOrWhiteSpace(cadenaConexion))
            throw new ArgumentException(
                "La cadena de conexión del tenant no puede ser nula ni estar vacía.",
                nameof(cadenaConexion));

        _cadenaConexion = cadenaConexion;
        _codigoCliente = codigoCliente;
        // Sembrado is set last, only after validation passes. A second call replaces both the
        // string and the client code.
        Sembrado = true;
    }
}
