/*
 * Checks that the client database is reachable and contains the Nombres_Comerciales table. It
 * reports the outcome as a pass/fail result with a readable message instead of throwing.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Verifica que la BD del cliente sea la "correcta" para este servicio con una sola
/// consulta: la existencia de la tabla <c>Nombres_Comerciales</c>. Si existe, la cadena
/// conecta a la BD correcta.
/// </summary>
public sealed class AutoChequeoBd : IAutoChequeoBd
{
    private readonly IConexionTenant _conexion;

    public AutoChequeoBd(IConexionTenant conexion)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        _conexion = conexion;
    }

    public async Task<ResultadoAutoChequeo> VerificarAsync(CancellationToken ct = default)
    {
        try
        {
            await using var cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
            await using var cmd = cn.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT OBJECT_ID(N'Nombres_Comerciales');";
            var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // OBJECT_ID yields SQL NULL when no object with that name exists in the connected
            // catalog, and ExecuteScalarAsync returns that as DBNull, so both null and DBNull
            // count as a missing table.
            bool existe = o is not null && o is not DBNull;
            return existe
                ? new ResultadoAutoChequeo(true,
                    $"BD OK ({cn.DataSource}/{cn.Database}); Nombres_Comerciales presente. Esta PC puede timbrar.")
                : new ResultadoAutoChequeo(false,
                    $"BD conectó ({cn.DataSource}/{cn.Database}) pero NO existe la tabla Nombres_Comerciales en ese catálogo. " +
                    "Revisa que la cadena de conexión apunte a la base correcta del cliente.");
        }
        catch (Exception ex)
        {
            // Every exception becomes a false result rather than propagating, including
            // ResolverCadena finding no connection string, a failed open, a SQL error or
            // cancellation.
            return new ResultadoAutoChequeo(false,
                "No se pudo verificar la BD: " + ex.Message +
                " (revisa la cadena de conexión en appsettings.json, sección BaseDatos:CadenaConexion).");
        }
    }
}
