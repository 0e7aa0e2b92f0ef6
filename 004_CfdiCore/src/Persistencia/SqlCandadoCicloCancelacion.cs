using System.Data;
using Cfdi.Core.Configuracion;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Candado de BD (<c>sp_getapplock</c>) que serializa el pase de cancelación en un despliegue
/// multi-máquina: sólo una instancia procesa la lista a la vez. El candado es por <b>conexión</b>
/// (<c>Session</c>) — no es un lock de tabla; se libera con <c>sp_releaseapplock</c>.
/// </summary>
/// <remarks>
///   — <c>@LockTimeout = 0</c>: no espera. Si otra máquina tiene el candado, esta instancia
///     simplemente salta el ciclo.
///   — Sólo se conserva la conexión con un resultado afirmativo. Un rechazo cierra la conexión;
///     un fallo técnico además limpia el pool antes de propagar.
/// </remarks>
public sealed class SqlCandadoCicloCancelacion : ICandadoCicloCancelacion
{
    /// <summary>
    /// Every instance must use the same resource name for the lock to exclude each other.
    /// </summary>
    internal const string Recurso = "CFDI_Cancelacion_Ciclo";

    internal const string SqlTomar = """
        DECLARE @r INT;
        EXEC @r = sp_getapplock @Resource = @recurso, @LockMode = 'Exclusive',
                                @LockOwner = 'Session', @LockTimeout = 0;
        SELECT @r;
        """;

    internal const string SqlLiberar = """
        EXEC sp_releaseapplock @Resource = @recurso, @LockOwner = 'Session';
        """;

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    public SqlCandadoCicloCancelacion(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// Returns null when another session holds the lock. Otherwise the caller owns the connection
    /// through the returned handle and must dispose it to release the lock.
    /// </summary>
    public async Task<IAsyncDisposable?> IntentarTomarAsync(CancellationToken ct = default)
    {
        // The connection stays open on success because a Session-owned applock lasts only as long
        // as the session.
        SqlConnection cn = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            await using SqlCommand cmd = cn.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = SqlTomar;
            cmd.CommandTimeout = _opciones.TimeoutSegundos;
            cmd.Parameters.Add(new SqlParameter("@recurso", SqlDbType.NVarChar, 255) { Value = Recurso });

            // A negative result other than -1 throws from InterpretarResultado and is handled by
            // the catch below.
            int resultado = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
            if (!InterpretarResultado(resultado))
            {
                // Rechazo: soltar la conexión sin candado.
                await cn.DisposeAsync().ConfigureAwait(false);
                return null;
            }

            return new Liberador(cn, _opciones.TimeoutSegundos);
        }
        catch
        {
            // Fallo técnico: limpiar pool, cerrar la conexión y propagar.
            try { SqlConnection.ClearPool(cn); } catch { }
            await cn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Mapeo del valor de retorno de <c>sp_getapplock</c>: 0 y 1 significan candado concedido;
    /// -1 (tiempo agotado) es rechazo; cualquier otro negativo es un error. Función pura para
    /// probarse sin el motor.
    /// </summary>
    internal static bool InterpretarResultado(int r)
    {
        // 0 means granted immediately and 1 means granted after waiting. With LockTimeout = 0 it
        // should normally be 0.
        if (r >= 0)
        {
            return true;
        }

        if (r == -1)
        {
            return false;
        }

        throw new InvalidOperationException($"sp_getapplock devolvió {r}");
    }

    private sealed class Liberador : IAsyncDisposable
    {
        private SqlConnection cn;
        private int timeout;

        public Liberador(SqlConnection cn, int timeout)
        {
            this.cn = cn;
            this.timeout = timeout;
        }

        /// <summary>
        /// The connection is disposed in finally even if the release fails. Closing the session
        /// also releases a Session-owned lock.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                try
                {
                    await using SqlCommand cmd = cn.CreateCommand();
                    cmd.CommandText = SqlLiberar;
                    cmd.CommandTimeout = timeout;
                    cmd.Parameters.Add(new SqlParameter("@recurso", SqlDbType.NVarChar, 255) { Value = Recurso });
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Fallo al soltar: limpiar pool y no poolear la conexión.
                    try { SqlConnection.ClearPool(cn); } catch { }
                }
            }
            finally
            {
                await cn.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
