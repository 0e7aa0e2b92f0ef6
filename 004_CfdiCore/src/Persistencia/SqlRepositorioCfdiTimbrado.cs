/*
 * Reads the stamped CFDI record of one voucher by folio from Facturas_CFDI, Documentos_CFDI or
 * Traslados_CFDI and turns it into a CfdiTimbradoDto. ConstruirSql picks the query by type, with
 * Pago and Documento sharing one. ObtenerAsync runs it with the folio as an Int parameter, and
 * MapearFila converts the first row through small helpers that turn DBNull, missing columns and
 * blank text into null or false. XML columns arrive as bytes and are decoded by
 * TextoXmlErp.Decodificar. Traslado is supported here, unlike in the cancellation repository.
 */
using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

public sealed class SqlRepositorioCfdiTimbrado : IRepositorioCfdiTimbrado
{
    // Solo lectura: obtiene los datos timbrados por el ERP (Facturas_CFDI,
    // Documentos_CFDI, Traslados_CFDI) de un comprobante por folio.
    private const string SqlFactura = """
SELECT TOP 1
    folio                        = fc.factura,
    uuid                         = fc.fiscal,
    fecha_certificacion          = fc.fecha_certificacion,
    certificado_sat              = fc.certificado_sat,
    sello_sat                    = fc.sello_sat,
    sello_cfd                    = fc.sello_cfd,
    cadena_sat                   = fc.cadena_sat,
    qr                           = fc.QR,
    xml_cfdi                     = CONVERT(VARBINARY(MAX), CAST(fc.xml_cfdi AS VARCHAR(MAX))),
    xml_original                 = CONVERT(VARBINARY(MAX), CAST(fc.xml_original AS VARCHAR(MAX))),
    cancelado                    = CASE WHEN ISNULL(fc.cancelada, 0) = 1 OR fc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    fecha_cancelacion            = fc.fecha_cancelacion,
    fecha_solicitud_cancelacion  = fc.fecha_solicitud_cancelacion,
    cadena_cancelacion           = CAST(fc.cadena_cancelacion AS VARCHAR(MAX)),
    error_cancelacion            = CAST(fc.error_cancelacion AS VARCHAR(MAX)),
    motivo_sat                   = fc.motivo_sat,
    folio_relacionado            = fc.factura_relacionada
FROM   Facturas_CFDI fc
WHERE  fc.factura = @folio;
""";

    // Pago y Documento comparten Documentos_CFDI; esta tabla no aporta motivo
    // SAT ni folio relacionado.
    private const string SqlDocumento = """
SELECT TOP 1
    folio                        = doc.documento,
    uuid                         = doc.fiscal,
    fecha_certificacion          = doc.fecha_certificacion,
    certificado_sat              = doc.certificado_sat,
    sello_sat                    = doc.sello_sat,
    sello_cfd                    = doc.sello_cfd,
    cadena_sat                   = doc.cadena_sat,
    qr                           = doc.QR,
    xml_cfdi                     = CONVERT(VARBINARY(MAX), CAST(doc.xml_cfdi AS VARCHAR(MAX))),
    xml_original                 = CONVERT(VARBINARY(MAX), CAST(doc.xml_original AS VARCHAR(MAX))),
    cancelado                    = CASE WHEN ISNULL(doc.cancelado, 0) = 1 OR doc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    fecha_cancelacion            = doc.fecha_cancelacion,
    fecha_solicitud_cancelacion  = doc.fecha_solicitud_cancelacion,
    cadena_cancelacion           = CAST(doc.cadena_cancelacion AS VARCHAR(MAX)),
    error_cancelacion            = CAST(doc.error_cancelacion AS VARCHAR(MAX)),
    motivo_sat                   = CAST(NULL AS CHAR(2)),
    folio_relacionado            = CAST(NULL AS INT)
FROM   Documentos_CFDI doc
WHERE  doc.documento = @folio;
""";

    /// <summary>
    /// All three queries return the same column names, so one MapearFila serves every table.
    /// motivo_sat and folio_relacionado come back as typed NULLs, which the helpers map to null.
    /// </summary>
    private const string SqlTraslado = """
SELECT TOP 1
    folio                        = tc.traslado,
    uuid                         = tc.fiscal,
    fecha_certificacion          = tc.fecha_certificacion,
    certificado_sat              = tc.certificado_sat,
    sello_sat                    = tc.sello_sat,
    sello_cfd                    = tc.sello_cfd,
    cadena_sat                   = tc.cadena_sat,
    qr                           = tc.QR,
    xml_cfdi                     = CONVERT(VARBINARY(MAX), CAST(tc.xml_cfdi AS VARCHAR(MAX))),
    xml_original                 = CONVERT(VARBINARY(MAX), CAST(tc.xml_original AS VARCHAR(MAX))),
    cancelado                    = CASE WHEN ISNULL(tc.cancelado, 0) = 1 OR tc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    fecha_cancelacion            = tc.fecha_cancelacion,
    fecha_solicitud_cancelacion  = tc.fecha_solicitud_cancelacion,
    cadena_cancelacion           = CAST(tc.cadena_cancelacion AS VARCHAR(MAX)),
    error_cancelacion            = CAST(tc.error_cancelacion AS VARCHAR(MAX)),
    motivo_sat                   = CAST(NULL AS CHAR(2)),
    folio_relacionado            = CAST(NULL AS INT)
FROM   Traslados_CFDI tc
WHERE  tc.traslado = @folio;
""";

    /// <summary>
    /// Each ObtenerAsync call opens a new connection from _conexion, and _opciones provides the
    /// command timeout.
    /// </summary>
    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    /// <summary>
    /// Pago and Documento return the same text, and SqlDocumento does not filter by dc.tipo. The
    /// DTO's Tipo therefore comes from the caller's argument rather than from the stored row. Any
    /// value other than the four listed throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string ConstruirSql(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => SqlFactura,
        TipoComprobante.Pago or TipoComprobante.Documento => SqlDocumento,
        TipoComprobante.Traslado => SqlTraslado,
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado."),
    };

    /// <summary>
    /// Folio is converted without a DBNull check because it is the key matched in the WHERE clause.
    /// fecha_certificacion goes through Texto rather than Fecha, so the trimmed ToString form of
    /// the stored value is kept. Every other column is read through a helper that tolerates absent
    /// or null values.
    /// </summary>
    internal static CfdiTimbradoDto MapearFila(DataRow fila, TipoComprobante tipo)
    {
        return new CfdiTimbradoDto(
            Tipo: tipo,
            Folio: Convert.ToInt32(fila["folio"]),
            Uuid: Texto(fila, "uuid"),
            FechaCertificacion: Texto(fila, "fecha_certificacion"),
            CertificadoSat: Texto(fila, "certificado_sat"),
            SelloSat: Texto(fila, "sello_sat"),
            SelloCfd: Texto(fila, "sello_cfd"),
            CadenaSat: Texto(fila, "cadena_sat"),
            Qr: Texto(fila, "qr"),
            XmlCfdi: TextoDesdeBytes(fila, "xml_cfdi"),
            XmlOriginal: TextoDesdeBytes(fila, "xml_original"),
            Cancelado: Bit(fila, "cancelado"),
            FechaCancelacion: Fecha(fila, "fecha_cancelacion"),
            FechaSolicitudCancelacion: Fecha(fila, "fecha_solicitud_cancelacion"),
            CadenaCancelacion: Texto(fila, "cadena_cancelacion"),
            ErrorCancelacion: Texto(fila, "error_cancelacion"),
            MotivoSat: Texto(fila, "motivo_sat"),
            FolioRelacionado: Entero(fila, "folio_relacionado"));
    }

    /// <summary>
    /// Returns null when the column is absent, DBNull, or blank after trimming; otherwise it
    /// returns the trimmed text. For example, "  ABC  " becomes "ABC" and "   " becomes null. The
    /// Columns.Contains check lets the mapper accept a table that lacks the column.
    /// </summary>
    private static string? Texto(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        var valor = fila[columna].ToString()?.Trim();
        return string.IsNullOrEmpty(valor) ? null : valor;
    }

    /// <summary>
    /// byte[] values are decoded by TextoXmlErp.Decodificar, and any other type falls back to
    /// ToString. The result is then trimmed, and blank text becomes null, matching the behavior of
    /// Texto.
    /// </summary>
    private static string? TextoDesdeBytes(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        string valor = fila[columna] is byte[] bytes
            ? TextoXmlErp.Decodificar(bytes)
            : fila[columna].ToString() ?? string.Empty;
        valor = valor.Trim();
        return string.IsNullOrEmpty(valor) ? null : valor;
    }

    /// <summary>
    /// A missing or null flag reads as false. Otherwise Convert.ToBoolean maps the CASE result, so
    /// 1 becomes true and 0 becomes false.
    /// </summary>
    private static bool Bit(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return false;
        }

        return Convert.ToBoolean(fila[columna]);
    }

    /// <summary>
    /// Returns null for a missing or DBNull column; otherwise it converts the stored value with
    /// Convert.ToDateTime.
    /// </summary>
    private static DateTime? Fecha(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        return Convert.ToDateTime(fila[columna]);
    }

    /// <summary>
    /// Zero is treated the same as absent: a stored 0 returns null, while 1234 returns 1234. This
    /// lets callers test FolioRelacionado for null alone.
    /// </summary>
    private static int? Entero(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        int valor = Convert.ToInt32(fila[columna]);
        return valor == 0 ? null : valor;
    }

    /// <summary>
    /// opciones.Value is captured once at construction, and both arguments must be non-null.
    /// </summary>
    public SqlRepositorioCfdiTimbrado(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);

        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// An unsupported type throws from ConstruirSql before any connection is opened.
    /// </summary>
    public async Task<CfdiTimbradoDto?> ObtenerAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        var sql = ConstruirSql(tipo);

        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        // The folio is sent as Int to match the int folio argument and the integer key compared in
        // each WHERE clause.
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        var tabla = new DataTable();
        await using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            tabla.Load(reader);

            // No row means the folio has no stamped record for this type, and the method returns
            // null. Mapping inside the using block is fine because the DataTable already holds the
            // data independently of the reader.
            if (tabla.Rows.Count == 0)
            {
                return null;
            }

            return MapearFila(tabla.Rows[0], tipo);
        }
    }
}
