using Cfdi.Core.Modelo;
using System.Data;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Mapeo puro <see cref="IDataReader"/> → <see cref="ApiKeyDto"/>. El hash/salt vienen como <c>byte[]</c> y se
/// devuelven tal cual. Sin I/O: el reader lo abre el caller.
/// </summary>
public static class MapeoApiKey
{
    /// <summary>Fila del lookup: <c>Id, Descripcion, HashKey, SaltKey, Iteraciones, Activa</c>.</summary>
    public static ApiKeyDto MapearFila(IDataReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Id, Descripcion, Iteraciones and Activa use typed getters, so a NULL or wrong type in
        // these columns throws rather than falling back to a default.
        var id = reader.GetInt32(reader.GetOrdinal("Id"));
        var descripcion = reader.GetString(reader.GetOrdinal("Descripcion"));
        // The hash and salt are cast straight to byte[]. A NULL column comes back as DBNull and
        // makes the cast throw.
        var hashKey = (byte[])reader["HashKey"];
        var saltKey = (byte[])reader["SaltKey"];
        var iteraciones = reader.GetInt32(reader.GetOrdinal("Iteraciones"));
        var activa = reader.GetBoolean(reader.GetOrdinal("Activa"));

        return new ApiKeyDto(id, descripcion, hashKey, saltKey, iteraciones, activa);
    }
}
