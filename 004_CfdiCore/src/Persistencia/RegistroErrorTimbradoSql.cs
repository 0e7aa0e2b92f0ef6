using System.Data;

using Cfdi.Core.Abstractions;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Persiste errores de timbrado en <c>Errores_Timbrado</c>. Se inserta el valor de
/// <see cref="ErrorTimbradoDto.TipoProceso"/> y <see cref="ErrorTimbradoDto.Clasificacion"/>
/// presente en el DTO.
/// </summary>
/// <remarks>
/// Cada error registrado también inserta una fila hija en <c>Errores_Timbrado_Origen</c> con la
/// aplicación (<c>cfdi</c>) y su versión (<see cref="InfoAplicacion.Version"/>). La inserción
/// del provenance usa el id de la fila padre (vía <c>OUTPUT INSERTED.error</c>). Si el insert
/// del provenance falla, el padre queda intacto y se emite un warning — el provenance es
/// best-effort.
/// </remarks>
public sealed class RegistroErrorTimbradoSql : IRegistroErrorTimbrado
{
    /// <summary>
    /// INSERT con las columnas mínimas <c>(folio, tipo_proceso, clasificacion, fecha_registro, errores)</c>
    /// con <c>fecha_registro</c> = <c>GETDATE()</c>. El OUTPUT devuelve el <c>error</c>
    /// IDENTITY recién generado para insertar la fila hija de provenance.
    /// </summary>
    private const string SqlInsertarError = """
        DECLARE @ids TABLE (error INT);
        INSERT INTO Errores_Timbrado (folio, tipo_proceso, clasificacion, fecha_registro, errores)
        OUTPUT INSERTED.error INTO @ids
        VALUES (@folio, @tipo_proceso, @clasificacion, GETDATE(), @errores);
        SELECT error FROM @ids;
        """;

    /// <summary>
    /// Inserta el provenance del error en la tabla secundaria. Si el comando falla, la
    /// persistencia padre se conserva y el fallo queda en el log como warning.
    /// </summary>
    private const string SqlInsertarProvenance = """
        INSERT INTO Errores_Timbrado_Origen (error, aplicacion, [version])
        VALUES (@error, @aplicacion, @version);
        """;

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;
    private readonly ILogger<RegistroErrorTimbradoSql> _log;

    public RegistroErrorTimbradoSql(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones,
        ILogger<RegistroErrorTimbradoSql> log)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        ArgumentNullException.ThrowIfNull(log);
        _conexion = conexion;
        _opciones = opciones.Value;
        _log = log;
    }

    public async Task RegistrarAsync(ErrorTimbradoDto error, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(error);

        try
        {
            // One connection serves both inserts, so the child row uses the id produced in the
            // same session.
            await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

            // Paso 1: insertar el padre y capturar el id IDENTITY (OUTPUT INSERTED.error).
            int? idError = null;
            await using (SqlCommand cmd = conexion.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = SqlInsertarError;
                cmd.CommandTimeout = _opciones.TimeoutSegundos;

                cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = error.Folio });
                // Values longer than 40 characters are cut to the column width, so the insert does
                // not fail on truncation.
                cmd.Parameters.Add(new SqlParameter("@tipo_proceso", SqlDbType.Char, 40) { Value = Recortar(error.TipoProceso, 40) });
                cmd.Parameters.Add(new SqlParameter("@clasificacion", SqlDbType.Char, 40) { Value = Recortar(error.Clasificacion, 40) });
                // A null message is stored as an empty string instead of NULL.
                cmd.Parameters.Add(new SqlParameter("@errores", SqlDbType.Text) { Value = error.Mensaje ?? string.Empty });

                object? resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // Any result that is not an int, such as null or DBNull, skips the provenance
                // insert.
                if (resultado is int idInsertado)
                {
                    idError = idInsertado;
                }
            }

            // Paso 2: insertar el provenance sólo si el padre regresó un id válido. Si falla,
            // la excepción se atrapa abajo y queda en log como warning sin afectar la inserción
            // padre.
            if (idError.HasValue)
            {
                int idErrorVal = idError.Value;
                try
                {
                    // This inner catch is separate so that a provenance failure is only a warning
                    // and never reaches the outer LogError.
                    await using SqlCommand cmdProv = conexion.CreateCommand();
                    cmdProv.CommandType = CommandType.Text;
                    cmdProv.CommandText = SqlInsertarProvenance;
                    cmdProv.CommandTimeout = _opciones.TimeoutSegundos;

                    cmdProv.Parameters.Add(new SqlParameter("@error", SqlDbType.Int) { Value = idErrorVal });
                    cmdProv.Parameters.Add(new SqlParameter("@aplicacion", SqlDbType.VarChar, 40) { Value = "cfdi" });
                    cmdProv.Parameters.Add(new SqlParameter("@version", SqlDbType.VarChar, 40) { Value = InfoAplicacion.Version });

                    await cmdProv.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exProv)
                {
                    // Cualquier fallo del provenance NO debe ocultar el error padre. Deja
                    // traza en log y continúa.
                    _log.LogWarning(
                        exProv,
                        "No se pudo escribir provenance de error folio {Folio} ({Clasificacion})",
                        error.Folio,
                        error.Clasificacion);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Nunca bloqueamos el flujo del timbrado: si falla la persistencia, queda
            // registrada en log y seguimos.
            _log.LogError(
                ex,
                "No se pudo insertar en Errores_Timbrado folio {Folio} ({Clasificacion})",
                error.Folio,
                error.Clasificacion);
        }
    }

    /// <summary>
    /// A null value becomes empty. The [..max] slice is taken only when the length exceeds max.
    /// </summary>
    private static string Recortar(string valor, int max)
    {
        if (valor is null)
        {
            valor = string.Empty;
        }

        return valor.Length <= max ? valor : valor[..max];
    }
}
