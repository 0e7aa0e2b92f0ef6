using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementación ADO.NET de <see cref="IRepositorioCancelacion"/>.
///
/// Usa <c>Guarda_Cancelacion_CFDI_2017</c> del ERP. Importante:
/// el SP recibe el XML del ACK como VARCHAR, así que aquí necesitamos
/// declarar cACK explícitamente como VARCHAR(MAX) en la conversión.
/// </summary>
public sealed class SqlRepositorioCancelacion : IRepositorioCancelacion
{
    private const string SpGuardaCancelacion = "Guarda_Cancelacion_CFDI_2017";

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    /// <summary>
    /// Lee el motivo que el operador capturó en la factura: el motivo SAT, la
    /// factura relacionada y el UUID de ésta.
    ///
    /// Se detecta la columna con <c>COL_LENGTH</c>: si la tabla no la declara,
    /// no se ejecuta la consulta y se devuelve NULL.
    ///
    /// <c>factura_relacionada</c> (folio INT) se traduce a su UUID vía
    /// <c>Facturas_CFDI.fiscal</c>.
    /// </summary>
    internal const string SqlLeerMotivoCapturado =
        """
        IF COL_LENGTH('Facturas_CFDI', 'motivo_sat') IS NOT NULL
           AND COL_LENGTH('Facturas_CFDI', 'factura_relacionada') IS NOT NULL
            EXEC sp_executesql
                N'SELECT motivo_sat          = fc.motivo_sat,
                         factura_relacionada = fc.factura_relacionada,
                         uuid_relacionado    = (SELECT TOP 1 sus.fiscal FROM Facturas_CFDI sus
                                                 WHERE sus.factura = fc.factura_relacionada)
                    FROM Facturas_CFDI fc
                   WHERE fc.factura = @folio;',
                N'@folio INT', @folio = @folio;
        """;

    /// <summary>
    /// Escribe el motivo en la factura cancelada.
    /// <c>factura_relacionada</c> sólo se rellena cuando venía vacía, y vía
    /// subquery por el UUID sustituto. <c>cancelada = 1</c> en el WHERE:
    /// el campo sólo tiene sentido sobre una factura ya cancelada.
    /// </summary>
    internal const string SqlEscribirMotivo =
        """
        IF COL_LENGTH('Facturas_CFDI', 'motivo_sat') IS NOT NULL
           AND COL_LENGTH('Facturas_CFDI', 'factura_relacionada') IS NOT NULL
            EXEC sp_executesql
                N'UPDATE Facturas_CFDI
                     SET motivo_sat = CASE
                             WHEN NULLIF(LTRIM(RTRIM(motivo_sat)), '''') IS NULL
                                 THEN COALESCE(NULLIF(@motivo, ''''), motivo_sat)
                             ELSE motivo_sat END,
                         factura_relacionada = CASE
                             WHEN ISNULL(factura_relacionada, 0) = 0
                                 THEN COALESCE(
                                     (SELECT TOP 1 sus.factura FROM Facturas_CFDI sus
                                       WHERE sus.fiscal = @uuidSustituto),
                                     factura_relacionada)
                             ELSE factura_relacionada END
                   WHERE factura = @nFolio AND cancelada = 1;',
                N'@nFolio INT, @motivo CHAR(2), @uuidSustituto VARCHAR(36)',
                @nFolio = @nFolio, @motivo = @motivo, @uuidSustituto = @uuidSustituto;
        """;

    public SqlRepositorioCancelacion(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    public async Task GuardarCancelacionAsync(
        TipoComprobante tipo,
        int folio,
        int idUsuario,
        byte[] acuseXml,
        string? motivo = null,
        string? uuidSustituto = null,
        CancellationToken ct = default)
    {
        // The connection comes from IConexionTenant rather than the shared factory, so the writes
        // go to the tenant's ERP database.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = ConstruirSql(tipo);
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        // The parameter names must match those used in ConstruirSql and SqlEscribirMotivo. The
        // same command also runs the motive update for invoices, which reuses @nFolio.
        cmd.Parameters.Add(new SqlParameter("@nFolio", SqlDbType.Int) { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@nUsuario", SqlDbType.Int) { Value = idUsuario });
        cmd.Parameters.Add(new SqlParameter("@cTipo", SqlDbType.VarChar, 20) { Value = CodigoTipo(tipo) });

        // El XML del acuse viaja como @bXML y se convierte a VARCHAR(MAX) en el SQL.
        GuardaTimbradoErp.AgregarXml(cmd, acuseXml ?? Array.Empty<byte>());

        // Motivo + factura sustituta en el mismo comando que el SP de cancelación;
        // sólo para facturas. Vacío o en blanco se envía como NULL.
        if (tipo == TipoComprobante.Factura)
        {
            // The value is trimmed before binding. CHAR(2) holds two characters, and the UPDATE
            // treats NULL as "keep the stored value". For example, a motive of " 01 " is sent as
            // "01".
            cmd.Parameters.Add(new SqlParameter("@motivo", SqlDbType.Char, 2)
                { Value = Recortado(motivo) ?? (object)DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@uuidSustituto", SqlDbType.VarChar, 36)
                { Value = Recortado(uuidSustituto) ?? (object)DBNull.Value });
        }

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null, empty and all-whitespace input all map to null, so each of them ends up as DBNull.
    /// </summary>
    private static string? Recortado(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public async Task<MotivoCapturadoErp?> LeerMotivoCapturadoAsync(
        int folioFactura,
        CancellationToken ct = default)
    {
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlLeerMotivoCapturado;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folioFactura });

        await using var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // No row (unknown folio), or columns that do not exist so the SELECT never runs, both give
        // null rather than an empty object.
        if (!await lector.ReadAsync(ct).ConfigureAwait(false))
            return null;

        string? motivoSat = lector.IsDBNull(0) ? null : Convert.ToString(lector.GetValue(0));
        // Convert.ToInt32 accepts any numeric column type that comes back for factura_relacionada.
        int? factRel = lector.IsDBNull(1) ? null : Convert.ToInt32(lector.GetValue(1));
        // uuidRel is null when the related folio has no matching Facturas_CFDI row, because the
        // subquery returns no value.
        string? uuidRel = lector.IsDBNull(2) ? null : Convert.ToString(lector.GetValue(2));
        return new MotivoCapturadoErp(motivoSat, factRel, uuidRel);
    }

    internal static string ConstruirSql(TipoComprobante tipo)
    {
        // @cACK is converted from @bXML because the SP takes the acknowledgment as VARCHAR.
        var sql =
            """
            DECLARE @cACK VARCHAR(MAX) = CONVERT(VARCHAR(MAX), @bXML);
            EXEC Guarda_Cancelacion_CFDI_2017
                 @nFolio = @nFolio, @nUsuario = @nUsuario, @cTipo = @cTipo, @cACK = @cACK;
            """;

        // Para facturas se agrega la persistencia del motivo de cancelación
        // SAT y la factura relacionada.
        if (tipo != TipoComprobante.Factura)
            return sql;

        // The motive UPDATE runs after the SP in the same batch. It filters on cancelada = 1, so
        // it changes nothing unless the SP has marked the invoice cancelled. If the SP fails, the
        // UPDATE does not run.
        return sql + "\n\n" + SqlEscribirMotivo;
    }

    /// <summary>
    /// Indica si el registro ya figura como cancelado en su tabla
    /// (columna <c>cancelada</c>/<c>cancelado</c>).
    /// </summary>
    public async Task<bool> YaTienePersistenciaAsync(
        TipoComprobante tipo,
        int folio,
        CancellationToken ct = default)
    {
        var (tabla, columnaFolio, columnaCancelado) = TablaYColumnas(tipo);

        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // The table and column names are interpolated only from the fixed values in
        // TablaYColumnas. The folio goes in as a parameter.
        cmd.CommandText = $"SELECT {columnaCancelado} FROM {tabla} WHERE {columnaFolio} = @folio;";
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        var resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A missing row (null) or a non-bit column gives false. For example, a row whose cancelada
        // is 1 gives true.
        return resultado is bool b && b;
    }

    /// <summary>
    /// Nombre de tabla, columna de folio y columna booleana de "ya cancelado"
    /// usados por <see cref="YaTienePersistenciaAsync"/>.
    /// </summary>
    private static (string Tabla, string Folio, string Cancelado) TablaYColumnas(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => ("Facturas_CFDI", "factura", "cancelada"),
        TipoComprobante.Pago => ("Documentos_CFDI", "documento", "cancelado"),
        TipoComprobante.Documento => ("Documentos_CFDI", "documento", "cancelado"),
        TipoComprobante.Traslado => ("Traslados_CFDI", "traslado", "cancelado"),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo,
            "Tipo no soportado para YaTienePersistenciaAsync."),
    };

    private static string CodigoTipo(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => "Factura",
        TipoComprobante.Pago => "Pago",
        TipoComprobante.Traslado => "Traslado",
        TipoComprobante.Documento => "Documento",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo,
            "Tipo no soportado para Guarda_Cancelacion_CFDI_2017."),
    };
}
