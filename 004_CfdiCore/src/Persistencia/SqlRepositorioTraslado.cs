/*
 * Reads transfers from SQL Server and stores their stamping result. ObtenerAsync calls the read
 * procedure, buffers every row into a DataTable and hands the rows to MapeoTraslado.
 * GuardarTimbradoAsync takes the timbre data from the stamped XML itself, runs the batch built by
 * GuardaTimbradoErp and checks the @lExito output. Three scalar lookups share EscalarAsync: UUID
 * existence, UUID by folio, and folio by UUID; the last one feeds its folio back into
 * ObtenerAsync. Every call opens its own connection through IConexionTenant and applies the
 * configured timeout.
 */
using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Adapter SQL Server del puerto <see cref="IRepositorioTraslado"/>. Lee el traslado con el SP
/// histórico <c>Trae_Traslado_Timbrar</c> (una fila por concepto, ver
/// <see cref="MapeoTraslado"/>) y guarda el timbrado en <c>Traslados_CFDI</c> con el lote de
/// <see cref="GuardaTimbradoErp"/>, como sus hermanos de factura, pago y documento.
/// </summary>
public sealed class SqlRepositorioTraslado : IRepositorioTraslado
{
    private const string SpTraeTraslado = "Trae_Traslado_Timbrar";
    private const string SpGuardaTimbrado = "Guarda_Traslado_Timbrado";

    /// <summary>
    /// Returns 1 when the UUID is on file; with no matching row ExecuteScalar gives null.
    /// </summary>
    private const string SqlExisteUuid =
        "SELECT TOP 1 1 FROM Traslados_CFDI WHERE fiscal = @cUuid;";

    private const string SqlUuidPorFolio =
        "SELECT TOP 1 fiscal FROM Traslados_CFDI WHERE traslado = @nTraslado;";

    private const string SqlFolioPorUuid =
        "SELECT TOP 1 traslado FROM Traslados_CFDI WHERE fiscal = @cUuid;";

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    public SqlRepositorioTraslado(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        // Options are read once here; every command built later uses this TimeoutSegundos.
        _opciones = opciones.Value;
    }

    public async Task<TrasladoDto?> ObtenerAsync(int folio, CancellationToken ct = default)
    {
        // Each call opens and disposes its own connection, so nothing is shared between calls.
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = SpTraeTraslado;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nTraslado", SqlDbType.Int) { Value = folio });

        // All rows are buffered first because a transfer comes back as one row per concept and the
        // mapper needs the full set.
        var tabla = new DataTable();
        await using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // The reader is closed before mapping, so the connection is free by the time
            // MapeoTraslado runs.
            tabla.Load(reader);
        }
        // No rows means the transfer does not exist (or is not eligible for stamping).
        return tabla.Rows.Count == 0
            ? null
            : MapeoTraslado.DesdeRows(tabla.Rows.Cast<DataRow>().ToList());
    }

    public async Task GuardarTimbradoAsync(byte[] xmlTimbrado, int folio, string? cadenaOriginal, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(xmlTimbrado);
        // An empty array is rejected before parsing or opening a connection.
        if (xmlTimbrado.Length == 0) throw new ArgumentException("XML timbrado vacío.", nameof(xmlTimbrado));

        // The timbre data come from the stamped XML itself and are bound as parameters.
        TimbreFiscalInfo ti = ExtractorTimbreFiscal.Extraer(xmlTimbrado);

        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // A text batch rather than a direct procedure call, built from the procedure name and the
        // folio parameter name.
        cmd.CommandText = GuardaTimbradoErp.ConstruirBatch(SpGuardaTimbrado, "nTraslado");
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nTraslado", SqlDbType.Int) { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@cUUID", SqlDbType.NVarChar) { Value = ti.Uuid });
        // Stamp date sent as invariant text without zone, the same layout as FormatosSat.Fecha.
        cmd.Parameters.Add(new SqlParameter("@cFecha", SqlDbType.NVarChar)
            { Value = ti.FechaTimbrado.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) });
        cmd.Parameters.Add(new SqlParameter("@cCertificado", SqlDbType.NVarChar) { Value = ti.NoCertificadoSat });
        // A null cadena is sent as DBNull so SQL receives NULL; a parameter whose Value is plain
        // null would not be sent at all.
        cmd.Parameters.Add(new SqlParameter("@cCadena", SqlDbType.NVarChar) { Value = (object?)cadenaOriginal ?? DBNull.Value });
        cmd.Parameters.Add(new SqlParameter("@cSello_SAT", SqlDbType.NVarChar) { Value = ti.SelloSat });
        cmd.Parameters.Add(new SqlParameter("@cSello_CFD", SqlDbType.NVarChar) { Value = ti.SelloCfd });
        cmd.Parameters.Add(new SqlParameter("@cQR", SqlDbType.NVarChar) { Value = ti.QrUrl });
        GuardaTimbradoErp.AgregarXml(cmd, xmlTimbrado);
        // Starts as false, so if the batch never sets it, the check below fails.
        cmd.Parameters.Add(new SqlParameter("@lExito", SqlDbType.Bit) { Direction = ParameterDirection.InputOutput, Value = false });

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Anything other than boolean true, including DBNull, throws with the folio in the
        // message.
        if (!(cmd.Parameters["@lExito"].Value is bool b && b))
            throw new InvalidOperationException($"{SpGuardaTimbrado} reportó @lExito=false para folio {folio} (Traslado).");
    }

    public async Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(uuid);
        object? resultado = await EscalarAsync(SqlExisteUuid, new SqlParameter("@cUuid", SqlDbType.NVarChar, 36) { Value = uuid }, ct).ConfigureAwait(false);
        // Both a missing row (null) and a NULL column count as not found.
        return resultado is not null && resultado != DBNull.Value;
    }

    public async Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default)
    {
        object? resultado = await EscalarAsync(SqlUuidPorFolio, new SqlParameter("@nTraslado", SqlDbType.Int) { Value = folio }, ct).ConfigureAwait(false);
        // The value is trimmed, so a whitespace-only column ends up "" and is returned as null.
        string? uuid = resultado is null || resultado == DBNull.Value ? null : resultado.ToString()?.Trim();
        return string.IsNullOrEmpty(uuid) ? null : uuid;
    }

    public async Task<TrasladoDto?> BuscarPorUuidAsync(string uuid, CancellationToken ct = default)
    {
        // A blank UUID returns null without touching the database.
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        // A second connection is opened later by ObtenerAsync, once this one has been disposed.
        object? folio = await EscalarAsync(SqlFolioPorUuid, new SqlParameter("@cUuid", SqlDbType.NVarChar, 36) { Value = uuid }, ct).ConfigureAwait(false);
        return folio is null || folio == DBNull.Value
            ? null
            : await ObtenerAsync(Convert.ToInt32(folio), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one text query with one parameter and returns the first column of the first row, or
    /// null when there are no rows.
    /// </summary>
    private async Task<object?> EscalarAsync(string sql, SqlParameter parametro, CancellationToken ct)
    {
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(parametro);
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }
}
