/*
 * Reads a tenant's SQL Server data for invoices and customer documents that the ERP marks as
 * canceled. It splits them into rows whose CFDI table still has no cancellation evidence and rows
 * that already have it, and it also looks up a single folio. Static builders pick one SQL text per
 * voucher type, and for Pago and Documento they fill the shared documents template with a 'Recibo
 * de Pago' filter or its negation. The listing methods open one connection, run one command per
 * requested type, load each result into a DataTable and pass every row through MapearFila, which
 * parses the stored XML and drops rows without usable XML. The connection factory and the command
 * timeout come from the constructor.
 */
using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

public sealed class SqlRepositorioCandidatosCancelacion : IRepositorioCandidatosCancelacion
{
    // Sólo se extraen las columnas mínimas del XML que el comparador usará después.
    //
    // Por qué este SQL identifica canceladas dentro del ERP:
    //   - Cancelada en ERP           -> f.estado_actual LIKE 'Cancelad%'
    //   - Todavía no hay evidencia CFDI -> fc.fiscal IS NOT NULL (tiene UUID timbrado)
    //                                     AND [fc.cancelada = 0 / fecha_cancelacion NULL]
    private const string SqlCandidatosFactura = @"SELECT
    folio          = f.factura,
    cancelado_erp  = CASE WHEN ISNULL(f.estado_actual, '') LIKE 'Cancelad%' THEN 1 ELSE 0 END,
    cancelado_cfdi = CASE WHEN ISNULL(fc.cancelada, 0) = 1 OR fc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    xml            = CONVERT(VARBINARY(MAX), CAST(fc.xml_cfdi AS VARCHAR(MAX)))
FROM      Facturas_Clientes   f
JOIN      Sucursales          s   ON f.sucursal  = s.sucursal
JOIN      Nombres_Comerciales n   ON s.comercial = n.comercial
JOIN      Facturas_CFDI       fc  ON fc.factura  = f.factura
WHERE     f.es_remision = 0
AND       ISNULL(f.estado_actual, '') LIKE 'Cancelad%'
AND       ISNULL(fc.cancelada, 0) = 0
AND       fc.fecha_cancelacion IS NULL
AND       fc.fiscal IS NOT NULL
AND       REPLACE(n.RFC, ' ', '') = @rfc
AND       ISNULL(f.fecha_cfdi, f.fecha_factura) >= @desde
AND       ISNULL(f.fecha_cfdi, f.fecha_factura) <  @hasta
ORDER BY  f.factura;";

    // Ya asentadas: canceladas en el ERP y con evidencia de cancelación
    // registrada en Facturas_CFDI.
    private const string SqlAsentadosFactura = @"SELECT
    folio          = f.factura,
    cancelado_erp  = CASE WHEN ISNULL(f.estado_actual, '') LIKE 'Cancelad%' THEN 1 ELSE 0 END,
    cancelado_cfdi = CASE WHEN ISNULL(fc.cancelada, 0) = 1 OR fc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    xml            = CONVERT(VARBINARY(MAX), CAST(fc.xml_cfdi AS VARCHAR(MAX)))
FROM      Facturas_Clientes   f
JOIN      Sucursales          s   ON f.sucursal  = s.sucursal
JOIN      Nombres_Comerciales n   ON s.comercial = n.comercial
JOIN      Facturas_CFDI       fc  ON fc.factura  = f.factura
WHERE     f.es_remision = 0
AND       ISNULL(f.estado_actual, '') LIKE 'Cancelad%'
AND       (ISNULL(fc.cancelada, 0) = 1 OR fc.fecha_cancelacion IS NOT NULL)
AND       fc.fiscal IS NOT NULL
AND       REPLACE(n.RFC, ' ', '') = @rfc
AND       ISNULL(f.fecha_cfdi, f.fecha_factura) >= @desde
AND       ISNULL(f.fecha_cfdi, f.fecha_factura) <  @hasta
ORDER BY  f.factura;";

    // Por folio: solo datos timbrados (JOIN Facturas_CFDI + fc.fiscal IS NOT NULL).
    //   El estado del ERP no se trata como evidencia de cancelación ante el SAT;
    //   esa evidencia sale de Facturas_CFDI.
    private const string SqlPorFolioFactura = @"SELECT TOP 1
    folio          = f.factura,
    cancelado_erp  = CASE WHEN ISNULL(f.estado_actual, '') LIKE 'Cancelad%' THEN 1 ELSE 0 END,
    cancelado_cfdi = CASE WHEN ISNULL(fc.cancelada, 0) = 1 OR fc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    xml            = CONVERT(VARBINARY(MAX), CAST(fc.xml_cfdi AS VARCHAR(MAX)))
FROM      Facturas_Clientes f
JOIN      Facturas_CFDI     fc ON fc.factura = f.factura
WHERE     f.es_remision = 0
AND       fc.fiscal IS NOT NULL
AND       f.factura = @folio;";

    // Documentos_Clientes guarda pagos y otros documentos; el filtro por
    // `tipo = 'Recibo de Pago'` (o su negación) los separa de forma excluyente.
    private const string SqlCandidatosDocumentosBase = @"SELECT
    folio          = dc.documento,
    cancelado_erp  = CASE WHEN ISNULL(dc.estado_actual, '') LIKE 'Cancelad%' THEN 1 ELSE 0 END,
    cancelado_cfdi = CASE WHEN ISNULL(doc.cancelado, 0) = 1 OR doc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    xml            = CONVERT(VARBINARY(MAX), CAST(doc.xml_cfdi AS VARCHAR(MAX)))
FROM      Documentos_Clientes dc
JOIN      Sucursales          s   ON dc.sucursal   = s.sucursal
JOIN      Nombres_Comerciales n   ON s.comercial   = n.comercial
JOIN      Documentos_CFDI     doc ON doc.documento = dc.documento
WHERE     {0}
AND       ISNULL(dc.estado_actual, '') LIKE 'Cancelad%'
AND       ISNULL(doc.cancelado, 0) = 0
AND       doc.fecha_cancelacion IS NULL
AND       doc.fiscal IS NOT NULL
AND       REPLACE(n.RFC, ' ', '') = @rfc
AND       ISNULL(dc.fecha_CFDI, dc.fecha_documento) >= @desde
AND       ISNULL(dc.fecha_CFDI, dc.fecha_documento) <  @hasta
ORDER BY  dc.documento;";

    /// <summary>
    /// This text matches the candidates template except for the cancellation test, which is
    /// inverted: it requires doc.cancelado = 1 or a non-null fecha_cancelacion. Because the
    /// candidates query needs cancelado = 0 and a null date, a row cannot match both queries for
    /// the same RFC, range and type. The {0} placeholder is replaced through string.Format, so the
    /// text must contain no other braces.
    /// </summary>
    private const string SqlAsentadosDocumentosBase = @"SELECT
    folio          = dc.documento,
    cancelado_erp  = CASE WHEN ISNULL(dc.estado_actual, '') LIKE 'Cancelad%' THEN 1 ELSE 0 END,
    cancelado_cfdi = CASE WHEN ISNULL(doc.cancelado, 0) = 1 OR doc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    xml            = CONVERT(VARBINARY(MAX), CAST(doc.xml_cfdi AS VARCHAR(MAX)))
FROM      Documentos_Clientes dc
JOIN      Sucursales          s   ON dc.sucursal   = s.sucursal
JOIN      Nombres_Comerciales n   ON s.comercial   = n.comercial
JOIN      Documentos_CFDI     doc ON doc.documento = dc.documento
WHERE     {0}
AND       ISNULL(dc.estado_actual, '') LIKE 'Cancelad%'
AND       (ISNULL(doc.cancelado, 0) = 1 OR doc.fecha_cancelacion IS NOT NULL)
AND       doc.fiscal IS NOT NULL
AND       REPLACE(n.RFC, ' ', '') = @rfc
AND       ISNULL(dc.fecha_CFDI, dc.fecha_documento) >= @desde
AND       ISNULL(dc.fecha_CFDI, dc.fecha_documento) <  @hasta
ORDER BY  dc.documento;";

    // Por folio para Pago/Documento. Solo datos timbrados
    // (INNER JOIN Documentos_CFDI + doc.fiscal IS NOT NULL):
    // el estado ERP no fundamenta cancelación ante el SAT.
    private const string SqlPorFolioDocumentosBase = @"SELECT TOP 1
    folio          = dc.documento,
    cancelado_erp  = CASE WHEN ISNULL(dc.estado_actual, '') LIKE 'Cancelad%' THEN 1 ELSE 0 END,
    cancelado_cfdi = CASE WHEN ISNULL(doc.cancelado, 0) = 1 OR doc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
    xml            = CONVERT(VARBINARY(MAX), CAST(doc.xml_cfdi AS VARCHAR(MAX)))
FROM      Documentos_Clientes dc
JOIN      Documentos_CFDI     doc ON doc.documento = dc.documento
WHERE     {0}
AND       doc.fiscal IS NOT NULL
AND       dc.documento = @folio;";

    /// <summary>
    /// These filters are inserted verbatim as the first WHERE condition. Rows whose dc.tipo is NULL
    /// match neither filter, because both = and &lt;&gt; evaluate to unknown against NULL in SQL.
    /// </summary>
    private const string FiltroPago = "dc.tipo = 'Recibo de Pago'";
    private const string FiltroDocumento = "dc.tipo <> 'Recibo de Pago'";

    /// <summary>
    /// _conexion opens a new connection on each public call. _opciones supplies the TimeoutSegundos
    /// that is applied to every command.
    /// </summary>
    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    // internal (no private) para que los tests verifiquen el SQL exacto sin
    // necesitar conexión a BD.
    internal static string ConstruirSqlCandidatos(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => SqlCandidatosFactura,
        TipoComprobante.Pago => string.Format(SqlCandidatosDocumentosBase, FiltroPago),
        TipoComprobante.Documento => string.Format(SqlCandidatosDocumentosBase, FiltroDocumento),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado por el auditor de cancelaciones (Traslado excluido)."),
    };

    /// <summary>
    /// Factura uses its own text, and Pago and Documento format the shared documents template.
    /// Traslado and any other value throw ArgumentOutOfRangeException. The listing methods strip
    /// Traslado before calling, so only values outside these three cases reach the throw.
    /// </summary>
    internal static string ConstruirSqlAsentados(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => SqlAsentadosFactura,
        TipoComprobante.Pago => string.Format(SqlAsentadosDocumentosBase, FiltroPago),
        TipoComprobante.Documento => string.Format(SqlAsentadosDocumentosBase, FiltroDocumento),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado por el auditor de cancelaciones (Traslado excluido)."),
    };

    /// <summary>
    /// ObtenerPorFolioAsync does not filter Traslado, so passing it there throws from this method
    /// before any connection is opened.
    /// </summary>
    internal static string ConstruirSqlPorFolio(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => SqlPorFolioFactura,
        TipoComprobante.Pago => string.Format(SqlPorFolioDocumentosBase, FiltroPago),
        TipoComprobante.Documento => string.Format(SqlPorFolioDocumentosBase, FiltroDocumento),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado por el auditor de cancelaciones (Traslado excluido)."),
    };

    /// <summary>
    /// Returns null in three cases: the xml column is DBNull, the byte array is empty, or the
    /// extractor throws FormatException. The UUID, both RFCs and the total come from the parsed
    /// XML, not from row columns. Only folio and the two flags are read from the row itself.
    /// </summary>
    internal static CandidatoCancelacion? MapearFila(DataRow fila, TipoComprobante tipo)
    {
        // Sin XML timbrado no hay datos que extraer.
        if (fila["xml"] == DBNull.Value)
        {
            return null;
        }

        // The cast depends on every query converting xml_cfdi to VARBINARY(MAX), so a non-null
        // value always arrives as byte[].
        byte[] bytes = (byte[])fila["xml"];
        if (bytes.Length == 0)
        {
            return null;
        }

        DatosCfdiCancelable datos;
        try
        {
            // Only FormatException is caught. Any other exception from the extractor escapes and
            // aborts the whole listing.
            datos = ExtractorDatosCancelacion.Extraer(bytes);
        }
        catch (FormatException)
        {
            // XML inválido: se omite el candidato, no rompe la auditoría completa.
            return null;
        }

        // The flags come from CASE expressions that yield 1 or 0, and Convert.ToBoolean maps them
        // to true or false. For example, a candidates row with folio 1500, cancelado_erp 1 and
        // cancelado_cfdi 0 becomes CanceladoErp true and CanceladoCfdi false. The candidates WHERE
        // clause forces exactly those values, while in the settled query cancelado_cfdi is always
        // 1.
        return new CandidatoCancelacion(
            Tipo: tipo,
            Folio: Convert.ToInt32(fila["folio"]),
            Uuid: datos.Uuid,
            RfcEmisor: datos.RfcEmisor,
            RfcReceptor: datos.RfcReceptor,
            Total: datos.Total,
            CanceladoErp: Convert.ToBoolean(fila["cancelado_erp"]),
            CanceladoCfdi: Convert.ToBoolean(fila["cancelado_cfdi"]));
    }

    /// <summary>
    /// opciones.Value is read once and kept, so every command from this instance uses the timeout
    /// present at construction.
    /// </summary>
    public SqlRepositorioCandidatosCancelacion(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);

        _conexion = conexion;
        _opciones = opciones.Value;
    }

    public async Task<IReadOnlyList<CandidatoCancelacion>> ListarCanceladosErpSinAsentarAsync(
        string rfcEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace RFC throws ArgumentException, and a null type collection
        // throws ArgumentNullException.
        ArgumentException.ThrowIfNullOrWhiteSpace(rfcEmisor);
        ArgumentNullException.ThrowIfNull(tipos);

        // Traslado excluido: se omite en vez de explotar si llega en la lista
        // de tipos pedidos.
        var tiposEfectivos = tipos
            .Where(t => t != TipoComprobante.Traslado)
            .Distinct()
            .ToArray();
        // An empty list after filtering returns without opening a connection. For example, a
        // request containing only Traslado returns an empty result.
        if (tiposEfectivos.Length == 0)
        {
            return Array.Empty<CandidatoCancelacion>();
        }

        // Spaces are removed so the value matches REPLACE(n.RFC, ' ', '') on the SQL side. Trim
        // then strips any other leading or trailing whitespace, so " ABC 123 " becomes "ABC123".
        // Letter case is left unchanged.
        var rfc = rfcEmisor.Replace(" ", string.Empty).Trim();
        var resultados = new List<CandidatoCancelacion>();

        // All per-type commands share this connection and run one after another. Each reader is
        // closed before the next command runs, which a connection without MARS requires.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        foreach (var tipo in tiposEfectivos)
        {
            await using var cmd = conexion.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = ConstruirSqlCandidatos(tipo);
            cmd.CommandTimeout = _opciones.TimeoutSegundos;
            cmd.Parameters.Add(new SqlParameter("@rfc", SqlDbType.VarChar, 20) { Value = rfc });
            // The window is half-open: rows are kept when desde <= date < hasta, where the date is
            // fecha_cfdi with fecha_factura as fallback. A whole month is therefore passed as its
            // first day and the first day of the following month.
            cmd.Parameters.Add(new SqlParameter("@desde", SqlDbType.DateTime) { Value = desde });
            cmd.Parameters.Add(new SqlParameter("@hasta", SqlDbType.DateTime) { Value = hasta });

            var tabla = new DataTable();
            await using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                // Load reads every row into memory, and the reader is disposed at the end of the
                // block, before any XML is parsed.
                tabla.Load(reader);
            }

            // Rows that MapearFila rejects are dropped silently. Results are grouped by type in
            // the order of tiposEfectivos, and within each type they are ordered by folio through
            // the query's ORDER BY.
            foreach (DataRow fila in tabla.Rows)
            {
                var candidato = MapearFila(fila, tipo);
                if (candidato is not null)
                {
                    resultados.Add(candidato);
                }
            }
        }

        return resultados;
    }

    /// <summary>
    /// Follows the same steps as ListarCanceladosErpSinAsentarAsync, with the same validation, type
    /// filtering, RFC normalization and date window. The only difference is that it builds its SQL
    /// with ConstruirSqlAsentados, so it returns rows that already have cancellation evidence.
    /// </summary>
    public async Task<IReadOnlyList<CandidatoCancelacion>> ListarAsentadosAsync(
        string rfcEmisor,
        DateTime desde,
        DateTime hasta,
        IReadOnlyCollection<TipoComprobante> tipos,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rfcEmisor);
        ArgumentNullException.ThrowIfNull(tipos);

        // Distinct keeps first-occurrence order, so a repeated type is queried only once and does
        // not duplicate its rows.
        var tiposEfectivos = tipos
            .Where(t => t != TipoComprobante.Traslado)
            .Distinct()
            .ToArray();
        if (tiposEfectivos.Length == 0)
        {
            return Array.Empty<CandidatoCancelacion>();
        }

        var rfc = rfcEmisor.Replace(" ", string.Empty).Trim();
        var resultados = new List<CandidatoCancelacion>();

        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        foreach (var tipo in tiposEfectivos)
        {
            await using var cmd = conexion.CreateCommand();
            cmd.CommandType = CommandType.Text;
            // This is the one line that differs from the candidates listing: the settled query for
            // each type.
            cmd.CommandText = ConstruirSqlAsentados(tipo);
            cmd.CommandTimeout = _opciones.TimeoutSegundos;
            cmd.Parameters.Add(new SqlParameter("@rfc", SqlDbType.VarChar, 20) { Value = rfc });
            cmd.Parameters.Add(new SqlParameter("@desde", SqlDbType.DateTime) { Value = desde });
            cmd.Parameters.Add(new SqlParameter("@hasta", SqlDbType.DateTime) { Value = hasta });

            var tabla = new DataTable();
            await using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                tabla.Load(reader);
            }

            foreach (DataRow fila in tabla.Rows)
            {
                // As in the candidates listing, rows without valid XML are skipped rather than
                // failing the call.
                var candidato = MapearFila(fila, tipo);
                if (candidato is not null)
                {
                    resultados.Add(candidato);
                }
            }
        }

        return resultados;
    }

    /// <inheritdoc />
    public async Task<CandidatoCancelacion?> ObtenerPorFolioAsync(
        TipoComprobante tipo,
        int folio,
        CancellationToken ct = default)
    {
        // Reutiliza el mismo patrón SQL + ADO.NET de los listados.
        var sql = ConstruirSqlPorFolio(tipo);

        // ConstruirSqlPorFolio has already run, so an unsupported type fails before the connection
        // is opened. This lookup is not limited by RFC or date, and it returns the row whatever
        // its ERP or CFDI cancellation state, reporting that state in the flags.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        // Tipo exacto de parámetro (folio de comprobante): Int, no Int64.
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        var tabla = new DataTable();
        await using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // The method returns null both when no row matches and when the matching row's XML is
            // missing, empty or unparsable, because MapearFila is applied to the single TOP 1 row.
            tabla.Load(reader);
        }

        // 0 filas → null (señal explícita de "sin evidencia"; el llamador
        // decide). El candidato resultante reutiliza MapearFila sobre el
        // comprobante timbrado del propio ERP.
        return tabla.Rows.Count == 0 ? null : MapearFila(tabla.Rows[0], tipo);
    }
}
