/*
 * Lists companies flagged usa_cfdi = 1 for supervision. ListarAsync opens a connection through
 * IConexionTenant and runs SqlListar with the configured timeout. It buffers the whole result in a
 * DataTable and then maps each row through MapearFila. RFC, name and production flag are replaced
 * in SQL when NULL, so mapping does not meet DBNull in those columns.
 */
using System.Data;

using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Lista de empresas para supervisión: <c>Nombres_Comerciales</c> filtrada por
/// <c>usa_cfdi = 1</c>, ordenada por nombre comercial.
/// </summary>
public sealed class SqlListaEmpresasSupervision : IListaEmpresasSupervision
{
    /// <summary>
    /// The RFC has every space removed, and a NULL usa_cfdi counts as not using CFDI. Rows come
    /// back in nombre_comercial order, and the list keeps that order.
    /// </summary>
    private const string SqlListar = """
        SELECT
            comercial     = n.comercial,
            rfc           = REPLACE(ISNULL(n.RFC, ''), ' ', ''),
            nombre        = ISNULL(n.nombre_comercial, ''),
            en_produccion = ISNULL(n.en_produccion, 0)
        FROM      Nombres_Comerciales n
        WHERE     ISNULL(n.usa_cfdi, 0) = 1
        ORDER BY  n.nombre_comercial;
        """;

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    /// <summary>
    /// Returns the same constant text that ListarAsync executes.
    /// </summary>
    internal static string ConstruirSql() => SqlListar;

    /// <summary>
    /// Rfc and Nombre are trimmed again after the SQL replacement; en_produccion is converted with
    /// Convert.ToBoolean.
    /// </summary>
    internal static EmpresaSupervision MapearFila(DataRow fila) => new(
        Comercial: Convert.ToInt32(fila["comercial"]),
        Rfc: (fila["rfc"]?.ToString() ?? string.Empty).Trim(),
        Nombre: (fila["nombre"]?.ToString() ?? string.Empty).Trim(),
        EnProduccion: Convert.ToBoolean(fila["en_produccion"]));

    public SqlListaEmpresasSupervision(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    public async Task<IReadOnlyList<EmpresaSupervision>> ListarAsync(
        CancellationToken ct = default)
    {
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlListar;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        var tabla = new DataTable();
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // The reader is disposed right after Load, so rows are mapped after the result set has
            // been fully read.
            tabla.Load(reader);
        }

        var lista = new List<EmpresaSupervision>(tabla.Rows.Count);
        foreach (DataRow fila in tabla.Rows)
        {
            lista.Add(MapearFila(fila));
        }

        return lista;
    }
}
