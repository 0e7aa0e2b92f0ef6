/*
 * Reads a customer document from the ERP database into a DTO for CFDI issuance, and writes
 * stamping results back. ObtenerAsync opens one connection and runs four parameterized SELECTs in
 * order through EjecutarSelect: header, concept, taxes and related UUIDs. It loads each result
 * into a DataTable and hands the rows to MapeoDocumento.DesdeRows. GuardarTimbradoAsync has
 * ConfigurarGuardado build the save batch from values taken out of the stamped XML, then checks
 * the @lExito flag the batch returns. The other lookups each open their own connection and run one
 * scalar query, always binding the folio as the int parameter @nDocumento and using
 * TimeoutSegundos from the options.
 */
using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Adapter SQL Server del puerto <see cref="IRepositorioDocumento"/>. Ejecuta los cuatro lotes de
/// lectura (cabecero, concepto, impuestos y relacionados) contra el schema del ERP.
///
/// El cotejo se hace con DataTable + mapeo a DTO.
///
/// <list type="bullet">
/// <item><description>Los IEPS se guardan en columna separada (<c>impuesto_IEPS</c>, NO parte de
/// <c>SUM(impuesto)</c>) y se reportan como traslado independiente con la tasa real de
/// <c>Detalles_Facturas_Clientes.tasa_IEPS</c> (no derivada de ratio).</description></item>
/// </list>
/// </summary>
public sealed class SqlRepositorioDocumento : IRepositorioDocumento
{
    // ── Lote 1: CABECERO ─────────────────────────────────────────────────────
    // serie=fiscal AS serie, forma_SAT del concepto (Anticipo->30, resto->15),
    // tipo_cambio NULL si MXP, fecha_timbrado de Documentos_CFDI.fecha_certificacion.
    private const string SqlCabecero = """
        SELECT
            documento                 = dc.documento,
            serie                     = NULLIF(LTRIM(RTRIM(ISNULL(dc.fiscal,''))),''),
            folio                     = CAST(dc.documento AS VARCHAR(20)),
            fecha_documento           = ISNULL(dc.fecha_CFDI, dc.fecha_documento),
            tipo_comprobante          = 'E',
            exportacion               = '01',
            metodo_SAT                = 'PUE',
            forma_SAT                 = ISNULL(
                                          (SELECT TOP 1
                                               ISNULL(NULLIF(LTRIM(RTRIM(t.forma_SAT)),''),
                                                      CASE WHEN t.nombre_tipo LIKE '%Anticipo%'
                                                           THEN '30' ELSE '15' END)
                                           FROM Movimientos_Clientes m
                                           JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
                                           WHERE m.documento = dc.documento
                                             AND m.estado_actual <> 'Cancelado'
                                             AND t.es_fiscal = 1 AND t.es_cargo = 0
                                           ORDER BY m.movimiento),
                                          '15'),
            moneda                    = dbo.Nombre_Moneda_SAT(dc.moneda),
            moneda_origen             = LTRIM(RTRIM(dc.moneda)),
            tipo_cambio               = CASE WHEN LTRIM(RTRIM(dc.moneda)) = 'MXP'
                                             THEN NULL ELSE dc.tipo_cambio END,
            RFC_emisor                = REPLACE(n.RFC, ' ', ''),
            nombre_emisor             = UPPER(n.nombre_comercial),
            regimen_fiscal_emisor     = ISNULL(n.regimen_SAT, '601'),
            lugar_expedicion          = de.codigo_postal,
            RFC_receptor              = REPLACE(c.rfc, ' ', ''),
            nombre_receptor           = UPPER(c.nombre_cliente),
            regimen_fiscal_receptor   = c.regimen_SAT,
            domicilio_fiscal_receptor = dr.codigo_postal,
            tax_id_receptor           = c.tax_id,
            pais_receptor_SAT         = pr.pais_SAT,
            uso_cfdi                  = c.uso_SAT,
            subtotal                  = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN agg.sub_mxp ELSE agg.sub_me END,
            total_neto                = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN agg.tot_mxp ELSE agg.tot_me END,
            estado                    = dc.estado_actual,
            fiscal                    = doc.fiscal,
            fecha_timbrado            = doc.fecha_certificacion
        FROM        Documentos_Clientes  dc
        CROSS APPLY (
            SELECT
                sub_mxp = ISNULL(SUM(m.importe), 0),
                sub_me  = ISNULL(SUM(m.importe_ME), 0),
                tot_mxp = ISNULL(SUM(m.importe    + m.impuesto    + m.impuesto_IEPS),    0),
                tot_me  = ISNULL(SUM(m.importe_ME + m.impuesto_ME + m.impuesto_IEPS_ME), 0)
            FROM Movimientos_Clientes m
            JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
            WHERE m.documento = dc.documento AND m.estado_actual <> 'Cancelado'
              AND t.es_fiscal = 1 AND t.es_cargo = 0
        ) agg
        LEFT JOIN   Sucursales           s   ON s.sucursal    = dc.sucursal
        LEFT JOIN   Nombres_Comerciales  n   ON n.comercial   = s.comercial
        LEFT JOIN   Clientes             c   ON c.cliente     = dc.cliente
        LEFT JOIN   Domicilios           de  ON de.domicilio  = dbo.Folio_Domicilio_Sucursal(dc.sucursal)
        LEFT JOIN   Domicilios           dr  ON dr.domicilio  = dbo.Domicilio_Cliente_Principal(dc.cliente)
        LEFT JOIN   Ciudades             cdr ON cdr.ciudad    = dr.ciudad
        LEFT JOIN   Estados              er  ON er.estado     = cdr.estado
        LEFT JOIN   Paises               pr  ON pr.pais       = er.pais
        LEFT JOIN   Documentos_CFDI      doc ON doc.documento = dc.documento
        WHERE       dc.documento = @nDocumento
        AND         NOT EXISTS (SELECT 1 FROM Movimientos_Clientes m
                                JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
                                WHERE m.documento = dc.documento
                                  AND m.estado_actual <> 'Cancelado'
                                  AND t.es_cargo = 1)
        AND         dc.tipo <> 'Recibo de Pago';
        """;

    /// <summary>
    /// Lote 2 returns one row per matching documento. All non-cancelled movements whose type has
    /// es_fiscal = 1 and es_cargo = 0 are collapsed into a single concept with quantity 1, where
    /// valor_unitario and importe both equal the summed amount in the document's currency. For
    /// example, MXP importes of 600 and 400 give 1000 for both. The description is the trimmed type
    /// name of the lowest-numbered qualifying movement. When no movement qualifies, the description
    /// is NULL and the amounts fall back to 0.
    /// </summary>
    private const string SqlConcepto = """
        SELECT
            clave_prod_serv = '84111506',
            clave_unidad    = 'ACT',
            unidad          = 'Actividad',
            cantidad        = CAST(1 AS DECIMAL(18,6)),
            descripcion     = (SELECT TOP 1 LTRIM(RTRIM(t.nombre_tipo))
                               FROM Movimientos_Clientes m
                               JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
                               WHERE m.documento = dc.documento AND m.estado_actual <> 'Cancelado'
                                 AND t.es_fiscal = 1 AND t.es_cargo = 0
                               ORDER BY m.movimiento),
            valor_unitario  = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN agg.sub_mxp ELSE agg.sub_me END,
            importe         = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN agg.sub_mxp ELSE agg.sub_me END,
            descuento       = CAST(0 AS DECIMAL(18,6)),
            objeto_imp      = '02'
        FROM        Documentos_Clientes dc
        CROSS APPLY (
            SELECT sub_mxp = ISNULL(SUM(m.importe), 0), sub_me = ISNULL(SUM(m.importe_ME), 0)
            FROM Movimientos_Clientes m
            JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
            WHERE m.documento = dc.documento AND m.estado_actual <> 'Cancelado'
              AND t.es_fiscal = 1 AND t.es_cargo = 0
        ) agg
        WHERE       dc.documento = @nDocumento;
        """;

    // ── Lote 3: IMPUESTOS ────────────────────────────────────────────────────
    // IVA '002' se emite siempre, aun con importe 0 (exentos/tasa 0). Los demas
    // codigos solo se reportan cuando su importe es mayor a 0.
    private const string SqlImpuestos = """
        SELECT
            clave        = x.clave,
            tipo_factor  = 'Tasa',
            tasa_cuota   = x.tasa / 100.0,
            importe      = SUM(x.importe_imp),
            base         = CASE WHEN x.tasa > 0 THEN SUM(x.importe_imp) / (x.tasa/100.0)
                                ELSE SUM(x.base_cero) END,
            es_retencion = CAST(0 AS BIT)
        FROM (
            SELECT
                clave      = '002',
                tasa       = CASE WHEN (CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN m.impuesto ELSE m.impuesto_ME END) > 0
                                  THEN CAST(ISNULL((SELECT TOP 1 dt.tasa_impuesto
                                                    FROM Detalles_Facturas_Clientes dt
                                                    WHERE dt.factura = m.factura AND dt.tasa_impuesto > 0), 0) AS DECIMAL(9,4))
                                  ELSE CAST(0 AS DECIMAL(9,4)) END,
                importe_imp = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN m.impuesto ELSE m.impuesto_ME END,
                base_cero   = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN m.importe  ELSE m.importe_ME  END
            FROM Movimientos_Clientes m
            JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
            JOIN Documentos_Clientes dc       ON dc.documento = m.documento
            WHERE m.documento = @nDocumento AND m.estado_actual <> 'Cancelado'
              AND t.es_fiscal = 1 AND t.es_cargo = 0

            UNION ALL

            SELECT
                clave      = '003',
                tasa       = CAST(ISNULL((SELECT TOP 1 dt.tasa_IEPS
                                          FROM Detalles_Facturas_Clientes dt
                                          WHERE dt.factura = m.factura AND dt.tasa_IEPS > 0), 0) AS DECIMAL(9,4)),
                importe_imp = CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN m.impuesto_IEPS ELSE m.impuesto_IEPS_ME END,
                base_cero   = 0
            FROM Movimientos_Clientes m
            JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
            JOIN Documentos_Clientes dc       ON dc.documento = m.documento
            WHERE m.documento = @nDocumento AND m.estado_actual <> 'Cancelado'
              AND t.es_fiscal = 1 AND t.es_cargo = 0
              AND (CASE WHEN LTRIM(RTRIM(dc.moneda))='MXP' THEN m.impuesto_IEPS ELSE m.impuesto_IEPS_ME END) > 0
        ) x
        GROUP BY x.clave, x.tasa
        HAVING SUM(x.importe_imp) > 0 OR x.clave = '002';
        """;

    /// <summary>
    /// Lote 4 returns one row per distinct pair of invoice UUID and relation code, taken from
    /// invoices referenced by the document's qualifying movements; invoices whose
    /// Facturas_CFDI.fiscal is NULL are skipped. The CASE tests 'Devoluci' before 'Anticipo', so a
    /// type name containing both gets '03', and any other name gets '01'. An invoice reached by
    /// movements of two different relation kinds therefore appears twice.
    /// </summary>
    private const string SqlRelacionados = """
        SELECT DISTINCT
            uuid          = fc.fiscal,
            tipo_relacion = CASE
                              WHEN t.nombre_tipo LIKE '%Devoluci%' THEN '03'
                              WHEN t.nombre_tipo LIKE '%Anticipo%' THEN '07'
                              ELSE '01'
                            END
        FROM        Movimientos_Clientes m
        JOIN        Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
        JOIN        Facturas_CFDI fc             ON fc.factura = m.factura
        WHERE       m.documento     = @nDocumento
        AND         m.estado_actual <> 'Cancelado'
        AND         t.es_fiscal = 1 AND t.es_cargo = 0
        AND         fc.fiscal IS NOT NULL;
        """;

    /// <summary>
    /// SP que guarda el timbrado de un CFDI 4.0 en el ERP. Se invoca en el lote construido
    /// por <see cref="GuardaTimbradoErp.ConstruirBatch"/>.
    /// </summary>
    private const string SpGuardaTimbrado = "Guarda_Documento_Timbrado";

    /// <summary>
    /// Supplies connections on demand. Every public method opens its own connection and disposes it
    /// when the method ends, so no connection is shared between calls.
    /// </summary>
    private readonly IConexionTenant _conexion;
    /// <summary>
    /// Holds the options snapshot read from IOptions.Value in the constructor. Its TimeoutSegundos
    /// becomes the CommandTimeout of every command built here, including the save batch.
    /// </summary>
    private readonly OpcionesBaseDatos _opciones;

    public SqlRepositorioDocumento(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        // Null dependencies make construction throw ArgumentNullException, instead of surfacing
        // later at the first query.
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// Returns null when the header query yields no row. That happens when the folio does not
    /// exist, its tipo is 'Recibo de Pago', or it has any non-cancelled movement whose type has
    /// es_cargo = 1. The concept query repeats none of these filters, so its result is only
    /// meaningful after the header check has passed.
    /// </summary>
    public async Task<DocumentoDto?> ObtenerAsync(int folio, CancellationToken ct = default)
    {
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        // Header amounts follow the document currency: MXP reads the importe columns, and any
        // other currency reads the _ME columns and keeps tipo_cambio. For example, MXP movements
        // with importe 1000, impuesto 160 and impuesto_IEPS 80 give subtotal 1000 and total_neto
        // 1240. forma_SAT comes from the first qualifying movement's type; a blank value becomes
        // '30' for names containing Anticipo, '15' otherwise, and '15' when no movement qualifies.
        DataTable cabeceroTabla = await EjecutarSelect(conexion, SqlCabecero, folio, ct).ConfigureAwait(false);
        // Returning here skips the remaining three queries entirely.
        if (cabeceroTabla.Rows.Count == 0)
            return null;

        DataTable conceptoTabla   = await EjecutarSelect(conexion, SqlConcepto,      folio, ct).ConfigureAwait(false);
        // Tax rows are grouped by clave and rate. IVA ('002') of 160 at tasa_impuesto 16 gives
        // tasa_cuota 0.16 and base 160 / 0.16 = 1000. A movement with zero IVA falls into a rate-0
        // group whose base is the sum of its importe, and that group is kept even when its tax is
        // 0. '003' rows come only from movements with positive IEPS at their tasa_IEPS, so two
        // IEPS rates produce two rows.
        DataTable impuestosTabla  = await EjecutarSelect(conexion, SqlImpuestos,     folio, ct).ConfigureAwait(false);
        DataTable relacionadosTabla = await EjecutarSelect(conexion, SqlRelacionados, folio, ct).ConfigureAwait(false);

        // Only the first header row is mapped; any further rows are ignored.
        var cabecero  = cabeceroTabla.Rows[0];
        // SqlConcepto yields one row per matching documento, so this list normally holds a single
        // concept.
        var conceptos = conceptoTabla.Rows.Cast<DataRow>().ToList();
        var impuestos = impuestosTabla.Rows.Cast<DataRow>().ToList();
        var relacs    = relacionadosTabla.Rows.Cast<DataRow>().ToList();

        return MapeoDocumento.DesdeRows(cabecero, conceptos, impuestos, relacs);
    }

    /// <summary>Ejecuta un SELECT parametrizado y devuelve la primera tabla como DataTable.</summary>
    private async Task<DataTable> EjecutarSelect(SqlConnection conexion, string sql, int folio, CancellationToken ct)
    {
        // The command is disposed when the method returns. Every read query passed here references
        // @nDocumento, so one int parameter serves all four queries.
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int) { Value = folio });

        DataTable tabla = new DataTable();
        // DataTable.Load consumes the whole result set. The reader is disposed on return, before
        // the next query is sent on the same connection.
        await using SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        tabla.Load(reader);
        return tabla;
    }

    // ── Guardar timbrado ─────────────────────────────────────────────────────

    /// <inheritdoc />
    public async Task GuardarTimbradoAsync(byte[] xmlTimbrado, int folio, string cadenaOriginal, CancellationToken ct = default)
    {
        // All three checks run before any connection is opened, so bad input never reaches the
        // database.
        ArgumentNullException.ThrowIfNull(xmlTimbrado);
        ArgumentNullException.ThrowIfNull(cadenaOriginal);
        // An empty array is rejected here, before the timbre extraction inside ConfigurarGuardado
        // runs.
        if (xmlTimbrado.Length == 0) throw new ArgumentException("XML timbrado vacío.", nameof(xmlTimbrado));

        // Lectura server-side del timbre: el repo lee el UUID/fecha/sellos/QR del propio
        // XML y los pasa como parámetros ligados (nunca concatenados).
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        // Fills the command text, the timeout and all parameters, with the timbre values read from
        // xmlTimbrado itself.
        ConfigurarGuardado(cmd, xmlTimbrado, folio, cadenaOriginal, _opciones.TimeoutSegundos);

        // The value of the InputOutput parameter @lExito can only be read once execution
        // completes.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // Anything other than boolean true counts as failure, including false and DBNull, and
        // raises InvalidOperationException naming the stored procedure and the folio.
        bool exito = cmd.Parameters["@lExito"].Value is bool b && b;
        if (!exito)
            throw new InvalidOperationException($"{SpGuardaTimbrado} reportó @lExito=false para folio {folio} (Documento).");
    }

    /// <summary>
    /// Constructor del comando para BD de Documentos. Arma el lote vía
    /// <see cref="GuardaTimbradoErp"/> y liga el UUID, la fecha, los sellos, el QR y el XML.
    /// Extraído como helper estático para poder testearlo sin conexión real.
    /// </summary>
    /// <remarks>
    /// <c>@cUUID</c>/<c>@cFecha</c>/<c>@cCertificado</c>/<c>@cSello_SAT</c>/<c>@cSello_CFD</c>/<c>@cQR</c>
    /// no vienen del caller: se extraen del XML timbrado con <see cref="ExtractorTimbreFiscal"/>.
    /// El caller solo provee el XML, el folio y la cadena original.
    /// </remarks>
    internal static void ConfigurarGuardado(
        SqlCommand cmd, byte[] xmlTimbrado, int folio, string cadenaOriginal, int timeoutSegundos)
    {
        // Datos del timbre extraídos server-side del XML.
        TimbreFiscalInfo ti = ExtractorTimbreFiscal.Extraer(xmlTimbrado);

        // ConstruirBatch receives "nDocumento" as the key parameter name, matching the @nDocumento
        // parameter added below.
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = GuardaTimbradoErp.ConstruirBatch(SpGuardaTimbrado, "nDocumento");
        cmd.CommandTimeout = timeoutSegundos;

        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int)       { Value = folio });
        cmd.Parameters.Add(new SqlParameter("@cUUID",      SqlDbType.NVarChar)  { Value = ti.Uuid });
        // Formatted with the invariant culture as yyyy-MM-ddTHH:mm:ss in 24-hour time, with no
        // fractional seconds or offset, so the process culture cannot change the text sent.
        cmd.Parameters.Add(new SqlParameter("@cFecha",     SqlDbType.NVarChar)
            { Value = ti.FechaTimbrado.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) });
        cmd.Parameters.Add(new SqlParameter("@cCertificado", SqlDbType.NVarChar) { Value = ti.NoCertificadoSat });
        // The cadena original is the only text value here that comes from the caller rather than
        // from the XML.
        cmd.Parameters.Add(new SqlParameter("@cCadena",   SqlDbType.NVarChar)   { Value = cadenaOriginal });
        cmd.Parameters.Add(new SqlParameter("@cSello_SAT", SqlDbType.NVarChar)  { Value = ti.SelloSat });
        cmd.Parameters.Add(new SqlParameter("@cSello_CFD", SqlDbType.NVarChar)  { Value = ti.SelloCfd });
        cmd.Parameters.Add(new SqlParameter("@cQR",       SqlDbType.NVarChar)   { Value = ti.QrUrl });
        // The XML bytes are bound by GuardaTimbradoErp.AgregarXml, the same helper that produced
        // the batch text.
        GuardaTimbradoErp.AgregarXml(cmd, xmlTimbrado);
        // @lExito se usa también como salida para detectar fallo.
        cmd.Parameters.Add(new SqlParameter("@lExito",     SqlDbType.Bit)       { Direction = ParameterDirection.InputOutput, Value = false });
    }

    /// <inheritdoc />
    public async Task<bool> ExisteUuidAsync(string uuid, CancellationToken ct = default)
    {
        // A null uuid throws before any connection is opened.
        ArgumentNullException.ThrowIfNull(uuid);
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlExisteUuid;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@cUuid", SqlDbType.NVarChar, 36) { Value = uuid! });
        object? resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalarAsync returns null when no row matches, so the result is true only if at
        // least one Documentos_CFDI row has fiscal equal to uuid.
        return resultado is not null && resultado != DBNull.Value;
    }

    /// <summary>
    /// Compares against the same fiscal column that SqlUuidPorFolio reads for a folio.
    /// </summary>
    private const string SqlExisteUuid =
        "SELECT TOP 1 1 FROM Documentos_CFDI WHERE fiscal = @cUuid;";

    /// <summary>
    /// TOP 1 returns a single fiscal value even when several Documentos_CFDI rows share the
    /// documento.
    /// </summary>
    private const string SqlUuidPorFolio =
        "SELECT TOP 1 fiscal FROM Documentos_CFDI WHERE documento = @nDocumento;";

    /// <summary>
    /// SELECT que identifica si un folio YA ES un Recibo de Pago (documento de
    /// salida), NO una factura origen que se paga. Discriminador: el tipo del
    /// documento en <c>Documentos_Clientes.tipo</c>.
    /// </summary>
    private const string SqlEsReciboDePago =
        "SELECT TOP 1 CASE WHEN dc.tipo = 'Recibo de Pago' THEN 1 ELSE 0 END\r\n" +
        "FROM Documentos_Clientes dc\r\n" +
        "WHERE dc.documento = @nDocumento;";

    /// <summary>
    /// xml_cfdi is cast to VARCHAR(MAX) and then to VARBINARY(MAX), so the scalar arrives as byte[]
    /// holding the text's VARCHAR bytes. Here the alias dc names Documentos_CFDI, not
    /// Documentos_Clientes.
    /// </summary>
    private const string SqlXmlPorFolio =
        "SELECT TOP 1 CONVERT(VARBINARY(MAX), CAST(dc.xml_cfdi AS VARCHAR(MAX)))\r\n" +
        "FROM Documentos_CFDI dc\r\n" +
        "WHERE dc.documento = @nDocumento;";


    /// <inheritdoc />
    public async Task<bool> EsReciboDePagoAsync(int folio, CancellationToken ct = default)
    {
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlEsReciboDePago;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int) { Value = folio });

        object? resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // The CASE returns int 1 or 0. A missing row gives a null scalar and so false, which means
        // an unknown folio cannot be told apart from one that is not a receipt.
        return resultado is int n && n == 1;
    }

    /// <inheritdoc />
    public async Task<string?> ObtenerUuidPorFolioAsync(int folio, CancellationToken ct = default)
    {
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlUuidPorFolio;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int) { Value = folio });

        object? resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        if (resultado is null || resultado == DBNull.Value) return null;
        // The value is trimmed, so a fiscal made only of spaces is reported as null, just like a
        // missing row or a NULL column.
        string? uuid = resultado.ToString()?.Trim();
        return string.IsNullOrEmpty(uuid) ? null : uuid;
    }

    /// <inheritdoc />
    public async Task<DatosCfdiCancelable?> ObtenerDatosCancelacionPorFolioAsync(int folio, CancellationToken ct = default)
    {
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using SqlCommand cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = SqlXmlPorFolio;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@nDocumento", SqlDbType.Int) { Value = folio });

        object? resultado = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A missing row or a NULL xml_cfdi yields null without calling the extractor.
        if (resultado is null || resultado == DBNull.Value) return null;

        byte[] xml = (byte[])resultado;
        // An empty byte array also yields null, so ExtractorDatosCancelacion only ever receives
        // non-empty XML content.
        if (xml.Length == 0) return null;

        // Extraccion SERVER-SIDE de los datos de cancelacion desde el XML guardado.
        return ExtractorDatosCancelacion.Extraer(xml);
    }
}
