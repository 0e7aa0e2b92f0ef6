using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Consulta de supervision sobre el espejo <c>Facturas_CFDI</c> y los documentos reales.
/// </summary>
/// <remarks>
/// <para>
/// El estado fiscal se deriva de la huella. La ausencia de UUID significa
/// <see cref="EstadoFiscalCfdi.SinTimbrar"/>; una cancelación registrada en el espejo, o un documento
/// fuente en estado cancelado, significa <see cref="EstadoFiscalCfdi.Cancelado"/>; una UUID presente
/// sin cancelación significa <see cref="EstadoFiscalCfdi.Vigente"/>.
/// </para>
/// <para>
/// La fuente del RFC es <c>Nombres_Comerciales.RFC</c>, alcanzada desde la sucursal del registro.
/// </para>
/// <para>
/// Las lecturas de columnas toleran tanto su ausencia en el resultado como los valores nulos.
/// </para>
/// </remarks>
public sealed class SqlRepositorioSupervisionCfdi : IRepositorioSupervisionCfdi
{
    // Cada SELECT proyecta el mismo conjunto de columnas con alias normalizados (folio, serie, fecha,
    // receptor, rfc_receptor, total, moneda, uuid y estado_actual), de modo que un único mapeo sirva
    // para los cuatro tipos. "estado_actual" llega literal del registro fuente y MapearFila decide el
    // estado fiscal a partir de él junto con cancelado_cfdi.
    // 
    // La columna "estado_actual" proviene del documento (Facturas_Clientes o Documentos_Clientes),
    // no del espejo de timbrado (Facturas_CFDI). DerivarEstado vigila ese texto para
    // detectar documentos cancelados aunque el espejo aún no lo refleje.
    // 
    // SqlFacturaBase:
    //   Carga facturas (no remisiones) con su registro opcional en Facturas_CFDI.
    //   Total: f.total cuando la moneda del documento es MXP; f.total_me en cualquier otro caso.
    //   "moneda" expone la clave del catálogo SAT y "cancelado_cfdi" refleja la cancelación persistida.
    //   "folio_relacionado" expone el documento origen registrado para supervisión.
    //   Se excluyen facturas que son continuación de otras (campo continuacion_de).
    //   La condición @desde/@hasta opera sobre la fecha efectiva de CFDI (fallback a fecha del documento).
    private const string SqlFacturaBase = """
        SELECT
            folio         = f.factura,
            serie         = NULLIF(LTRIM(RTRIM(ISNULL(f.fiscal, ''))), ''),
            fecha         = ISNULL(f.fecha_cfdi, f.fecha_factura),
            receptor      = UPPER(ISNULL(c.nombre_cliente, '')),
            rfc_receptor  = REPLACE(ISNULL(c.rfc, ''), ' ', ''),
            total         = CASE WHEN LTRIM(RTRIM(f.moneda)) = 'MXP' THEN f.total ELSE f.total_me END,
            moneda        = dbo.Nombre_Moneda_SAT(f.moneda),
            uuid          = fc.fiscal,
            estado_actual = f.estado_actual,
            cancelado_cfdi = CASE WHEN ISNULL(fc.cancelada, 0) = 1 OR fc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
            fecha_cancelacion = fc.fecha_cancelacion,
            motivo_sat        = fc.motivo_sat,
            folio_relacionado = fc.factura_relacionada,
            uuid_relacionado  = (SELECT TOP 1 NULLIF(LTRIM(RTRIM(rel.fiscal)), '')
                                 FROM Facturas_CFDI rel WHERE rel.factura = fc.factura_relacionada),
            fecha_cancelacion_doc       = f.fecha_cancelacion,
            fecha_solicitud_cancelacion = fc.fecha_solicitud_cancelacion,
            cancelada_por               = COALESCE(
                                              fc.cancelada_por,
                                              TRY_CONVERT(INT, NULLIF(LTRIM(RTRIM(f.cancelada_por)), '')))
        FROM      Facturas_Clientes   f
        JOIN      Sucursales          s   ON f.sucursal  = s.sucursal
        JOIN      Nombres_Comerciales n   ON s.comercial = n.comercial
        LEFT JOIN Clientes            c   ON f.cliente   = c.cliente
        LEFT JOIN Facturas_CFDI       fc  ON fc.factura  = f.factura
        WHERE     f.es_remision = 0
        AND       ISNULL(f.continuacion_de, 0) = 0
        AND       REPLACE(n.RFC, ' ', '') = @rfc
        AND       ISNULL(f.fecha_cfdi, f.fecha_factura) >= @desde
        AND       ISNULL(f.fecha_cfdi, f.fecha_factura) <  @hasta
        """;

    // Un documento es elegible si al menos un movimiento fiscal de abono vigente esta ligado a una
    // factura que no es remision y ningun movimiento vigente del documento es de cargo.
    private const string DocumentoMueveSaldoFiscal = """
        EXISTS (
                SELECT 1
                FROM   Movimientos_Clientes        md
                JOIN   Tipos_Movimientos_Clientes  td ON md.tipo_movimiento = td.tipo_movimiento
                JOIN   Facturas_Clientes           fd ON md.factura         = fd.factura
                WHERE  md.documento      = dc.documento
                AND    md.estado_actual <> 'Cancelado'
                AND    td.es_fiscal = 1
                AND    td.es_cargo  = 0
                AND    fd.es_remision = 0
        )
                AND NOT EXISTS (
                SELECT 1
                FROM   Movimientos_Clientes        mg
                JOIN   Tipos_Movimientos_Clientes  tg ON mg.tipo_movimiento = tg.tipo_movimiento
                WHERE  mg.documento      = dc.documento
                AND    mg.estado_actual <> 'Cancelado'
                AND    tg.es_cargo = 1
        )
        """;

    /// <summary>
    /// Needed only for documents not yet stamped; stamped ones pass the eligibility OR regardless
    /// of this flag.
    /// </summary>
    private const string SucursalFacturaElectronicamente =
        "s.usa_facturacion_electronica = 1";

    // SqlDocumentosBase:
    //   Documentos reales de Documentos_Clientes con su registro opcional en Documentos_CFDI.
    //   {0}: condicion sobre dc.tipo (recibos de pago o el resto de los documentos).
    //   {1}: expresion del total.
    //   Fecha efectiva: fecha_CFDI sobre el documento (con fallback a fecha_documento).
    //   Estado fiscal : uuid proviene de Documentos_CFDI.fiscal (espejo del timbrado).
    //   Total: CASE MXP/ME sobre los movimientos no cancelados del documento:
    //     pagos → sum(valores); demas documentos → movimientos fiscales de no-cargo.
    private const string SqlDocumentosBase = """
        SELECT
            folio         = dc.documento,
            serie         = NULLIF(LTRIM(RTRIM(ISNULL(dc.fiscal, ''))), ''),
            fecha         = ISNULL(dc.fecha_CFDI, dc.fecha_documento),
            receptor      = UPPER(ISNULL(c.nombre_cliente, '')),
            rfc_receptor  = REPLACE(ISNULL(c.rfc, ''), ' ', ''),
            total         = {1},
            moneda        = dbo.Nombre_Moneda_SAT(dc.moneda),
            uuid          = doc.fiscal,
            estado_actual = dc.estado_actual,
            cancelado_cfdi = CASE WHEN doc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
            fecha_cancelacion = doc.fecha_cancelacion,
            fecha_cancelacion_doc       = dc.fecha_cancelacion,
            fecha_solicitud_cancelacion = doc.fecha_solicitud_cancelacion,
            cancelada_por               = COALESCE(
                                              doc.cancelada_por,
                                              TRY_CONVERT(INT, NULLIF(LTRIM(RTRIM(dc.cancelado_por)), '')))
        FROM      Documentos_Clientes dc
        JOIN      Sucursales          s   ON dc.sucursal  = s.sucursal
        JOIN      Nombres_Comerciales n   ON s.comercial  = n.comercial
        LEFT JOIN Clientes            c   ON dc.cliente   = c.cliente
        LEFT JOIN Documentos_CFDI     doc ON doc.documento = dc.documento
        WHERE     {0}
        AND       REPLACE(n.RFC, ' ', '') = @rfc
        AND       ISNULL(dc.fecha_CFDI, dc.fecha_documento) >= @desde
        AND       ISNULL(dc.fecha_CFDI, dc.fecha_documento) <  @hasta
        """;

    /// <summary>
    /// Cancelled payment values are left out. With none left, the total is 0 rather than NULL.
    /// </summary>
    private const string TotalPago = """
        CASE WHEN LTRIM(RTRIM(dc.moneda)) = 'MXP'
             THEN ISNULL((SELECT SUM(v.importe)    FROM Valores v WHERE v.documento = dc.documento AND v.estado_actual <> 'Cancelado'), 0)
             ELSE ISNULL((SELECT SUM(v.importe_me) FROM Valores v WHERE v.documento = dc.documento AND v.estado_actual <> 'Cancelado'), 0)
        END
        """;

    /// <summary>
    /// Example for the MXP branch: importe 100, impuesto 16 and impuesto_IEPS 0 give 116. A
    /// movement with any of the three NULL adds nothing, because the addition yields NULL and SUM
    /// skips it. A document with no matching movements totals 0.
    /// </summary>
    private const string TotalDocumento = """
        CASE WHEN LTRIM(RTRIM(dc.moneda)) = 'MXP'
             THEN ISNULL((SELECT SUM(m.importe + m.impuesto + m.impuesto_IEPS)
                          FROM Movimientos_Clientes m
                          JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
                          WHERE m.documento = dc.documento AND m.estado_actual <> 'Cancelado'
                            AND t.es_fiscal = 1 AND t.es_cargo = 0), 0)
             ELSE ISNULL((SELECT SUM(m.importe_ME + m.impuesto_ME + m.impuesto_IEPS_ME)
                          FROM Movimientos_Clientes m
                          JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
                          WHERE m.documento = dc.documento AND m.estado_actual <> 'Cancelado'
                            AND t.es_fiscal = 1 AND t.es_cargo = 0), 0)
        END
        """;

    // Solo se listan pagos con al menos un movimiento vigente de aplicacion de pago ligado a una
    // factura cuyo metodo_SAT no sea 'PUE'. Lo que cuenta como aplicacion de pago lo decide
    // SqlTiposMovimientoPago.Predicado.
    private static readonly string PagoAfectaFacturaPpd = $"""
        EXISTS (
                SELECT 1
                FROM   Movimientos_Clientes        mp
                JOIN   Tipos_Movimientos_Clientes  tp ON mp.tipo_movimiento = tp.tipo_movimiento
                JOIN   Facturas_Clientes           fp ON mp.factura         = fp.factura
                WHERE  mp.documento      = dc.documento
                AND    mp.estado_actual <> 'Cancelado'
                AND    {SqlTiposMovimientoPago.Predicado("mp", "tp")}
                AND    LTRIM(RTRIM(ISNULL(fp.metodo_SAT, ''))) <> 'PUE'
        )
        """;

    // SqlTrasladoBase:
    //   Traslados de Traslados_Timbrados con su registro opcional en Traslados_CFDI.
    //   El campo total se deja como cero en esta capa.
    //   Estado fiscal: uuid proviene de Traslados_CFDI.fiscal.
    //   Fecha efectiva: Traslados_Timbrados.fecha (no depende del espejo).
    private const string SqlTrasladoBase = """
        SELECT
            folio         = t.traslado,
            serie         = '',
            fecha         = t.fecha,
            receptor      = UPPER(ISNULL(n.nombre_comercial, '')),
            rfc_receptor  = REPLACE(n.RFC, ' ', ''),
            total         = CAST(0 AS DECIMAL(18,2)),
            moneda        = 'XXX',
            uuid          = tc.fiscal,
            estado_actual = t.estado_actual,
            cancelado_cfdi = CASE WHEN tc.fecha_cancelacion IS NOT NULL THEN 1 ELSE 0 END,
            fecha_cancelacion = tc.fecha_cancelacion,
            fecha_cancelacion_doc       = t.fecha_cancelacion,
            fecha_solicitud_cancelacion = tc.fecha_solicitud_cancelacion,
            cancelada_por               = COALESCE(
                                              tc.cancelado_por,
                                              TRY_CONVERT(INT, NULLIF(LTRIM(RTRIM(t.cancelado_por)), '')))
        FROM      Traslados_Timbrados t
        JOIN      Sucursales          s   ON t.sucursal  = s.sucursal
        JOIN      Nombres_Comerciales n   ON s.comercial = n.comercial
        LEFT JOIN Traslados_CFDI      tc  ON tc.traslado = t.traslado
        WHERE     REPLACE(n.RFC, ' ', '') = @rfc
        AND       t.fecha >= @desde
        AND       t.fecha <  @hasta
        """;

    private const string OrderBy = "\nORDER BY fecha DESC;";

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    /// <summary>
    /// Columna del folio en el documento fuente de cada tipo (<c>Factura</c>, <c>Recibo de Pago</c>,
    /// <c>Traslado</c>). Vive a su lado porque es la misma convención de la que depende <see cref="ConstruirSql"/>.
    /// </summary>
    /// <param name="tipo">Tipo de comprobante.</param>
    /// <returns>Nombre de la columna del folio.</returns>
    internal static string ColumnaFolio(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => "f.factura",
        TipoComprobante.Pago or TipoComprobante.Documento => "dc.documento",
        TipoComprobante.Traslado => "t.traslado",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado.")
    };

    /// <summary>
    /// Builds the full statement for one type in this order: base SELECT, eligibility, optional
    /// pending and cancelled filters, optional extra condition, then ORDER BY. An unknown tipo
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string ConstruirSql(
        TipoComprobante tipo,
        bool soloPendientes,
        bool mostrarCanceladas = true,
        string? filtroExtra = null)
    {
        // The second element is the alias of the mirror table whose fiscal column holds the UUID.
        // The third is the alias of the source document whose estado_actual is checked when hiding
        // cancelled rows. Swapping them would test the wrong table.
        var (sqlTipo, aliasEspejo, aliasDoc, condicionesElegibilidad) = tipo switch
        {
            TipoComprobante.Factura => (
                SqlFacturaBase, "fc", "f", new[] { SucursalFacturaElectronicamente }
            ),
            TipoComprobante.Pago => (
                string.Format(SqlDocumentosBase, "dc.tipo = 'Recibo de Pago'", TotalPago), "doc", "dc",
                new[] { SucursalFacturaElectronicamente, PagoAfectaFacturaPpd }
            ),
            TipoComprobante.Documento => (
                string.Format(SqlDocumentosBase, "dc.tipo <> 'Recibo de Pago'", TotalDocumento), "doc", "dc", new[] { SucursalFacturaElectronicamente, DocumentoMueveSaldoFiscal }
            ),
            TipoComprobante.Traslado => (
                SqlTrasladoBase, "tc", "t", Array.Empty<string>()
            ),
            _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado.")
        };

        var elegibilidad = Elegibilidad(aliasEspejo, condicionesElegibilidad);
        // The mirror is LEFT JOINed, so rows with no mirror record at all also count as pending.
        var filtroPendientes = soloPendientes ? $"\nAND {aliasEspejo}.fiscal IS NULL" : string.Empty;
        var filtroCanceladas = mostrarCanceladas ? string.Empty : ExcluirCanceladas(aliasEspejo, aliasDoc);
        var filtroExtraClausula = string.IsNullOrWhiteSpace(filtroExtra) ? string.Empty : $"\nAND {filtroExtra}";
        // Every fragment starts with a newline and AND, so the only order that matters is that
        // OrderBy comes last. The base WHERE is never empty, so each appended AND attaches to it.
        // filtroExtra is inserted verbatim and may only use the base query's aliases and
        // parameters the caller binds.
        return sqlTipo + elegibilidad + filtroPendientes + filtroCanceladas + filtroExtraClausula + OrderBy;
    }

    /// <summary>
    /// Encapsula en un unico OR lo que cuenta como emitido o por emitir: ya tiene timbrado
    /// (UUID en el espejo <paramref name="aliasEspejo"/>) o cumple todas las condiciones de
    /// elegibilidad. Sin condiciones, el bloque queda vacio.
    /// </summary>
    private static string Elegibilidad(string aliasEspejo, IReadOnlyList<string> condiciones)
    {
        // Traslados pass no conditions, so every traslado of the RFC in the range is listed,
        // stamped or not.
        if (condiciones.Count == 0)
        {
            return string.Empty;
        }

        var multiples = string.Join(
            "\n            AND ",
            condiciones);

        // For Pago this yields "AND ( doc.fiscal IS NOT NULL OR (s.usa_facturacion_electronica = 1
        // AND EXISTS (...)))". A stamped row therefore stays listed even if it no longer meets the
        // eligibility rules.
        return
            $"\nAND (        {aliasEspejo}.fiscal IS NOT NULL\n" +
            $"         OR ({multiples}))";
    }

    // Solo el espejo Facturas_CFDI trae la marca "cancelada"; los demas espejos se juzgan por
    // fecha_cancelacion. El estado del documento origen se vigila igual que en DerivarEstado,
    // asi el filtro y la lectura del estado nunca discrepan.
    private static string ExcluirCanceladas(string aliasEspejo, string aliasDoc)
    {
        // The check keys on the literal alias "fc", so renaming that alias in ConstruirSql
        // silently drops the cancelada flag test.
        var cancelacionPropia = aliasEspejo == "fc"
            ? $"ISNULL({aliasEspejo}.cancelada, 0) = 1 OR {aliasEspejo}.fecha_cancelacion IS NOT NULL"
            : $"{aliasEspejo}.fecha_cancelacion IS NOT NULL";

        return
            "\r\nAND NOT (" +
            $"\r\n        ISNULL({aliasDoc}.estado_actual, '') LIKE 'Cancelad%'" +
            $"\r\n     OR {cancelacionPropia}" +
            "\r\n)";
    }

    /// <summary>
    /// Maps one row for all four query shapes, which project the same aliases. Optional columns
    /// that are missing or NULL become null, and a NULL total becomes 0.
    /// </summary>
    internal static CfdiResumenDto MapearFila(DataRow fila, TipoComprobante tipo)
    {
        var uuid = LeerTextoNulo(fila, "uuid");
        var estadoActual = LeerTextoNulo(fila, "estado_actual");
        var canceladoCfdi = LeerBitNulo(fila, "cancelado_cfdi");

        return new CfdiResumenDto(
            Tipo: tipo,
            Folio: Convert.ToInt32(fila["folio"]),
            Serie: LeerTextoNulo(fila, "serie"),
            Fecha: Convert.ToDateTime(fila["fecha"]),
            Receptor: LeerTextoNulo(fila, "receptor") ?? string.Empty,
            RfcReceptor: LeerTextoNulo(fila, "rfc_receptor") ?? string.Empty,
            Total: fila["total"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["total"]),
            Moneda: LeerTextoNulo(fila, "moneda") ?? string.Empty,
            Uuid: uuid,
            Estado: DerivarEstado(uuid, estadoActual, canceladoCfdi));
    }

    /// <summary>
    /// Deriva el estado fiscal de la huella disponible: presencia de UUID y, cuando existe, cancelacion
    /// persistida o estado operativo del documento.
    /// </summary>
    /// <param name="uuid">UUID registrado, o nulo si no hay huella.</param>
    /// <param name="estadoActual">Estado operativo del documento fuente, o nulo si no existe.</param>
    /// <param name="canceladoCfdi">Indicador persistido de cancelacion del CFDI.</param>
    internal static EstadoFiscalCfdi DerivarEstado(string? uuid, string? estadoActual, bool canceladoCfdi)
    {
        // The UUID is checked first, so a document cancelled at source but never stamped reads as
        // SinTimbrar, not Cancelado. A blank or whitespace-only UUID counts as absent.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return EstadoFiscalCfdi.SinTimbrar;
        }

        // The prefix "Cancelad" matches both "Cancelado" and "Cancelada", ignoring case and
        // surrounding spaces.
        if (canceladoCfdi || estadoActual?.Trim().StartsWith("Cancelad", StringComparison.OrdinalIgnoreCase) == true)
        {
            return EstadoFiscalCfdi.Cancelado;
        }

        return EstadoFiscalCfdi.Vigente;
    }

    private static string? LeerTextoNulo(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        var valor = fila[columna].ToString()?.Trim();
        // Whitespace-only text comes back as null, so the empty serie of traslados reads as no
        // serie.
        return string.IsNullOrEmpty(valor) ? null : valor;
    }

    private static bool LeerBitNulo(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return false;
        }

        // cancelado_cfdi is an int 0 or 1 from a CASE, and Convert.ToBoolean maps any non-zero
        // value to true.
        return Convert.ToBoolean(fila[columna]);
    }

    public SqlRepositorioSupervisionCfdi(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    public async Task<IReadOnlyList<CfdiResumenDto>> BuscarAsync(FiltrosSupervision filtros, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filtros);

        // An empty list means no type was selected and returns no rows without opening a
        // connection. Null instead means every type.
        if (filtros.Tipos is { Count: 0 })
        {
            return [];
        }

        // Duplicates are dropped so one type isn't queried twice and its rows listed twice.
        var tipos = filtros.Tipos is null
            ? TodosLosTipos
            : [.. filtros.Tipos.Distinct()];

        var soloPendientes = filtros.Estado == EstadoFiltro.Pendientes;
        // Spaces are removed to match the REPLACE(n.RFC, ' ', '') comparison in the SQL. A null
        // RFC becomes empty.
        var rfc = (filtros.Rfc ?? string.Empty).Replace(" ", string.Empty).Trim();

        // La fecha hasta es exclusiva: el día siguiente cubre todo el último día seleccionado,
        // hora incluida.
        var desde = filtros.FechaDesde.ToDateTime(TimeOnly.MinValue);
        // Example: a FechaHasta on day 31 gives hasta at 00:00 of day 1 of the next month, and the
        // SQL compares with < hasta.
        var hasta = filtros.FechaHasta.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var resultados = new List<CfdiResumenDto>();

        // One connection serves every type in turn. EjecutarSelect disposes each reader before
        // returning, so the next command can run on the same connection.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        foreach (var tipo in tipos)
        {
            var sql = ConstruirSql(tipo, soloPendientes, filtros.MostrarCanceladas);
            var tabla = await EjecutarSelect(conexion, sql, rfc, desde, hasta, ct).ConfigureAwait(false);

            foreach (DataRow fila in tabla.Rows)
            {
                resultados.Add(MapearFila(fila, tipo));
            }
        }

        // Each query is sorted on its own; this re-sorts across types. The sort is stable, so
        // equal dates keep the order of tipos.
        return resultados.OrderByDescending(r => r.Fecha).ToList();
    }

    public async Task<IReadOnlyList<CfdiResumenCancelacionDto>> ObtenerPorFoliosAsync(
        string rfcEmisor,
        TipoComprobante tipo,
        IReadOnlyCollection<int> folios,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(folios);

        if (folios.Count == 0)
        {
            return [];
        }

        // Solo los folios pedidos, cada uno como parametro propio.
        var distintos = folios.Distinct().ToArray();
        // Names are built from the deduplicated array, so each folio binds once. SQL Server
        // accepts at most 2100 parameters per command; with @rfc, @desde and @hasta that leaves
        // 2097 folios per call.
        var nombres = distintos.Select((_, i) => $"@folio{i}").ToArray();
        // A folio that belongs to another RFC, or that is unstamped and not eligible, is simply
        // missing from the result. No error is raised.
        var filtroFolios = $"{ColumnaFolio(tipo)} IN ({string.Join(", ", nombres)})";

        // El filtro temporal se abre al rango completo: el lote viene ya delimitado por los folios y el
        // RFC, y una ventana de fechas los dejaria a medias.
        var sql = ConstruirSql(tipo, soloPendientes: false, mostrarCanceladas: true, filtroExtra: filtroFolios);
        // rfcEmisor is not null-checked; null is treated as an empty RFC.
        var rfc = (rfcEmisor ?? string.Empty).Replace(" ", string.Empty).Trim();

        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        cmd.Parameters.Add(new SqlParameter("@rfc", SqlDbType.VarChar, 20) { Value = rfc });
        // SqlDateTime.MinValue and MaxValue are the bounds SqlDbType.DateTime accepts; a wider
        // DateTime value would be rejected.
        cmd.Parameters.Add(new SqlParameter("@desde", SqlDbType.DateTime) { Value = System.Data.SqlTypes.SqlDateTime.MinValue.Value });
        cmd.Parameters.Add(new SqlParameter("@hasta", SqlDbType.DateTime) { Value = System.Data.SqlTypes.SqlDateTime.MaxValue.Value });
        for (var i = 0; i < distintos.Length; i++)
        {
            cmd.Parameters.Add(new SqlParameter(nombres[i], SqlDbType.Int) { Value = distintos[i] });
        }

        var tabla = new DataTable();
        await using (var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            tabla.Load(lector);
        }

        var resultados = new List<CfdiResumenCancelacionDto>(tabla.Rows.Count);
        foreach (DataRow fila in tabla.Rows)
        {
            // motivo_sat, folio_relacionado and uuid_relacionado are selected only for facturas.
            // For other types the readers find no column and return null.
            resultados.Add(new CfdiResumenCancelacionDto(
                MapearFila(fila, tipo),
                LeerFechaNula(fila, "fecha_cancelacion"),
                LeerTextoNulo(fila, "motivo_sat"),
                LeerFolioRelacionadoNulo(fila, "folio_relacionado"),
                LeerFechaNula(fila, "fecha_cancelacion_doc"),
                LeerFechaNula(fila, "fecha_solicitud_cancelacion"),
                LeerEnteroNulo(fila, "cancelada_por"),
                LeerTextoNulo(fila, "uuid_relacionado")));
        }

        return resultados;
    }

    internal static DateTime? LeerFechaNula(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        return Convert.ToDateTime(fila[columna]);
    }

    internal static int? LeerEnteroNulo(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        // cancelada_por comes through TRY_CONVERT in the SQL, so non-numeric text arrives as NULL
        // and reads as null here.
        return Convert.ToInt32(fila[columna]);
    }

    internal static int? LeerFolioRelacionadoNulo(DataRow fila, string columna)
    {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
        {
            return null;
        }

        var valor = Convert.ToInt32(fila[columna]);
        // Zero is read as no related document.
        return valor == 0 ? null : valor;
    }

    private async Task<DataTable> EjecutarSelect(
        SqlConnection conexion,
        string sql,
        string rfc,
        DateTime desde,
        DateTime hasta,
        CancellationToken ct)
    {
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        // A TimeoutSegundos of 0 makes SqlCommand wait without limit.
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        cmd.Parameters.Add(new SqlParameter("@rfc", SqlDbType.VarChar, 20) { Value = rfc });
        cmd.Parameters.Add(new SqlParameter("@desde", SqlDbType.DateTime) { Value = desde });
        cmd.Parameters.Add(new SqlParameter("@hasta", SqlDbType.DateTime) { Value = hasta });

        var tabla = new DataTable();

        await using var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        tabla.Load(lector);

        return tabla;
    }

    /// <summary>
    /// This order is also the tie order for equal dates when no types are filtered.
    /// </summary>
    private static readonly TipoComprobante[] TodosLosTipos =
        [TipoComprobante.Factura, TipoComprobante.Pago, TipoComprobante.Traslado, TipoComprobante.Documento];
}
