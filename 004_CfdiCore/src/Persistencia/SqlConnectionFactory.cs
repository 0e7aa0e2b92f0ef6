/*
 * Opens a new SqlConnection from the configured connection string and returns it already open. The
 * caller owns the connection and must dispose it.
 */
using Cfdi.Core.Configuracion;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Apertura de conexiones SQL a partir de <see cref="OpcionesBaseDatos"/>. Centraliza la política
/// de cadena de conexión para los proveedores y repositorios.
/// </summary>
public sealed class SqlConnectionFactory : IDbConnectionFactory
{
    private readonly OpcionesBaseDatos _opciones;

    public SqlConnectionFactory(IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        _opciones = opciones.Value;
    }

    public async Task<SqlConnection> AbrirAsync(CancellationToken ct = default)
    {
        // A blank connection string fails before any connection object is created, and the message
        // points at the configuration section to check.
        if (string.IsNullOrWhiteSpace(_opciones.CadenaConexion))
        {
            throw new InvalidOperationException(
                "OpcionesBaseDatos.CadenaConexion está vacía. Verifica la sección 'BaseDatos:CadenaConexion' en appsettings.json.");
        }

        var conexion = new SqlConnection(_opciones.CadenaConexion);
        try
        {
            await conexion.OpenAsync(ct).ConfigureAwait(false);
            return conexion;
        }
        catch
        {
            // If OpenAsync fails or is cancelled, the unopened connection is disposed before the
            // exception is rethrown, so the caller never receives it.
            await conexion.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
