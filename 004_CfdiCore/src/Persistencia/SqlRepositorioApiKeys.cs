/*
 * Reads the active API key records and records each use of a key through a stored procedure. Each
 * call opens its own connection from the injected factory, applies the configured timeout, and
 * disposes the connection, command and reader when done. Comparing hashes is left to the caller.
 */
using System.Collections.Generic;
using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementación ADO.NET de <see cref="IRepositorioApiKeys"/>. El algoritmo
/// de hashing lo resuelve el llamante — este repo sólo expone los hashes y
/// salts junto con el número de iteraciones.
/// </summary>
public sealed class SqlRepositorioApiKeys : IRepositorioApiKeys
{
    /// <summary>
    /// Inactive keys are filtered out in SQL, so ObtenerActivasAsync never returns them.
    /// </summary>
    private const string SqlObtenerActivas =
        "SELECT Id, Descripcion, HashKey, SaltKey, Iteraciones, Activa FROM Service_ApiKeys WHERE Activa = 1;";

    private const string SpRegistrarUso = "sp_Service_ApiKeys_RegistrarUso";

    private readonly IDbConnectionFactory _conexionFactory;
    private readonly OpcionesBaseDatos _opciones;

    public SqlRepositorioApiKeys(
        IDbConnectionFactory conexionFactory,
        IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexionFactory);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexionFactory = conexionFactory;
        // The options value is read once here, so every command uses the same TimeoutSegundos.
        _opciones = opciones.Value;
    }

    public async Task<IReadOnlyList<ApiKeyDto>> ObtenerActivasAsync(CancellationToken ct = default)
    {
        await using var conexion = await _conexionFactory.AbrirAsync(ct).ConfigureAwait(false);

        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlObtenerActivas;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        // Rows are buffered into a list before returning, so the reader and connection are already
        // closed when the caller gets the result. No rows gives an empty list, not null.
        var resultado = new List<ApiKeyDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            resultado.Add(MapeoApiKey.MapearFila(reader));
        }
        return resultado;
    }

    public async Task RegistrarUsoAsync(int idApiKey, CancellationToken ct = default)
    {
        await using var conexion = await _conexionFactory.AbrirAsync(ct).ConfigureAwait(false);

        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = SpRegistrarUso;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        // The key id goes to the procedure as a typed Int parameter.
        cmd.Parameters.Add(new SqlParameter("@Id", SqlDbType.Int) { Value = idApiKey });

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
