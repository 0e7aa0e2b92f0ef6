using System.Data;
using System.Globalization;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Lee de la base del ERP los datos de <b>origen</b> de un comprobante: la cabecera del
/// documento y todos sus movimientos.
///
/// <para>
/// Se resuelve POR TIPO: la factura va contra <c>Facturas_Clientes</c> (la cabecera es la propia
/// factura); pago y documento contra <c>Documentos_Clientes</c>.
/// </para>
///
/// <para>
/// Sólo lee: no escribe nada en el ERP.
/// </para>
/// </summary>
public sealed class SqlRepositorioDatosErp : IRepositorioDatosErp
{
    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    // Cultura mexicana FIJA, para que los importes se vean igual en cualquier máquina.
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// These are indexed by Month - 1, so the array must keep exactly twelve entries in calendar
    /// order.
    /// </summary>
    private static readonly string[] Meses =
    [
        "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic"
    ];

    // Cabecera de una FACTURA.
    private const string SqlCabeceroFactura =
        """
        SELECT TOP 1
            cliente            = f.cliente,
            cliente_nombre     = UPPER(ISNULL(c.nombre_cliente, '')),
            cliente_rfc        = REPLACE(ISNULL(c.rfc, ''), ' ', ''),
            estado_actual      = f.estado_actual,
            fecha_factura      = f.fecha_factura,
            fecha_cfdi         = f.fecha_cfdi,
            moneda             = LTRIM(RTRIM(f.moneda)),
            tipo_cambio        = f.tipo_cambio,
            metodo_sat         = f.metodo_SAT,
            forma_sat          = f.forma_SAT,
            dias_credito       = f.dias_credito,
            es_contado         = f.es_contado,
            es_anticipo        = f.es_anticipo,
            sin_detalles       = f.sin_detalles,
            orden_compra       = f.orden_compra,
            orden_cliente      = f.orden_compra_cliente,
            subtotal           = f.subtotal,
            iva                = f.iva,
            total              = f.total,
            total_me           = f.total_me,
            sucursal           = f.sucursal,
            sucursal_nombre    = ISNULL(s.nombre_sucursal, ''),
            continuacion_de    = f.continuacion_de,
            cancelada          = f.cancelada,
            fecha_cancelacion  = f.fecha_cancelacion
        FROM      Facturas_Clientes f
        LEFT JOIN Clientes          c ON f.cliente  = c.cliente
        LEFT JOIN Sucursales        s ON f.sucursal = s.sucursal
        WHERE     f.factura = @folio;
        """;

    // Cabecera de un PAGO o un DOCUMENTO. Totales, facturas afectadas y forma de pago salen de
    // sus movimientos no cancelados y de sus valores.
    private const string SqlCabeceroDocumento =
        """
        SELECT TOP 1
            cliente            = dc.cliente,
            cliente_nombre     = UPPER(ISNULL(c.nombre_cliente, '')),
            cliente_rfc        = REPLACE(ISNULL(c.rfc, ''), ' ', ''),
            estado_actual      = dc.estado_actual,
            tipo_documento     = dc.tipo,
            fiscal             = dc.fiscal,
            fecha_documento    = dc.fecha_documento,
            fecha_cfdi         = dc.fecha_CFDI,
            moneda             = LTRIM(RTRIM(dc.moneda)),
            tipo_cambio        = dc.tipo_cambio,
            sucursal           = dc.sucursal,
            sucursal_nombre    = ISNULL(s.nombre_sucursal, ''),
            tipo_movimiento    = CASE WHEN agg.tipos > 1 THEN '* Varios tipos de movimiento *'
                                      ELSE LTRIM(RTRIM(ISNULL(agg.tipo_unico, ''))) END,
            facturas           = agg.facturas,
            importe            = CASE WHEN ISNULL(LTRIM(RTRIM(dc.moneda)), '') IN ('MXP', '') THEN agg.importe ELSE agg.importe_me END,
            impuesto           = CASE WHEN ISNULL(LTRIM(RTRIM(dc.moneda)), '') IN ('MXP', '') THEN agg.impuesto ELSE agg.impuesto_me END,
            retencion          = CASE WHEN ISNULL(LTRIM(RTRIM(dc.moneda)), '') IN ('MXP', '') THEN agg.retencion ELSE agg.retencion_me END,
            formas_pago        = STUFF((
                                   SELECT ', ' + LTRIM(RTRIM(v.forma_pago))
                                        + ISNULL(' ' + NULLIF(LTRIM(RTRIM(b.nombre_banco)), ''), '')
                                        + ISNULL(' No. ' + NULLIF(LTRIM(RTRIM(v.numero_cheque)), ''), '')
                                        + ' $' + CONVERT(VARCHAR(30), CAST(
                                            CASE WHEN LTRIM(RTRIM(v.moneda)) = 'MXP' THEN v.importe
                                                 ELSE v.importe_ME END AS DECIMAL(18, 2)))
                                   FROM      Valores v
                                   LEFT JOIN Bancos  b ON b.banco = v.banco
                                   WHERE     v.documento = dc.documento
                                   ORDER BY  v.valor
                                   FOR XML PATH(''), TYPE).value('.', 'VARCHAR(MAX)'), 1, 2, '')
        FROM        Documentos_Clientes dc
        LEFT JOIN   Clientes            c ON dc.cliente  = c.cliente
        LEFT JOIN   Sucursales          s ON dc.sucursal = s.sucursal
        CROSS APPLY (
            SELECT
                tipos      = COUNT(DISTINCT m.tipo_movimiento),
                tipo_unico = MIN(t.nombre_tipo),
                facturas   = COUNT(DISTINCT NULLIF(m.factura, 0)),
                importe      = ISNULL(SUM(m.importe), 0),
                importe_me   = ISNULL(SUM(m.importe_ME), 0),
                impuesto     = ISNULL(SUM(m.impuesto), 0),
                impuesto_me  = ISNULL(SUM(m.impuesto_ME), 0),
                retencion    = ISNULL(SUM(m.retencion), 0),
                retencion_me = ISNULL(SUM(m.retencion_ME), 0)
            FROM      Movimientos_Clientes       m
            LEFT JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
            WHERE     m.documento = dc.documento
            AND       ISNULL(m.estado_actual, '') NOT LIKE 'Cancelad%'
        ) agg
        WHERE     dc.documento = @folio;
        """;

    // Movimientos de una FACTURA, por su folio ERP. No se filtra el estado. La columna Factura
    // del movimiento manda (una factura puede llegar por varios movimientos).
    private const string SqlMovimientosDeFactura =
        """
        SELECT
            movimiento      = m.movimiento,
            fecha           = m.fecha,
            tipo_movimiento = ISNULL(t.nombre_tipo, m.tipo_movimiento),
            factura         = m.factura,
            fiscal_factura   = CAST(NULL AS CHAR(12)),
            metodo_sat      = CAST(NULL AS CHAR(3)),
            moneda          = LTRIM(RTRIM(ISNULL(m.moneda, ''))),
            importe         = m.importe,
            importe_me      = m.importe_me,
            impuesto        = m.impuesto,
            impuesto_me     = m.impuesto_me,
            retencion       = m.retencion,
            retencion_me    = m.retencion_me,
            estado_actual   = m.estado_actual,
            documento       = m.documento
        FROM      Movimientos_Clientes       m
        LEFT JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
        WHERE     m.factura = @folio
        ORDER BY  m.fecha, m.movimiento;
        """;

    // Movimientos de un PAGO o DOCUMENTO, por su folio ERP. LEFT JOIN a la factura que afecta:
    // un renglón puede no llevar factura (un anticipo, por ejemplo). No se filtra por
    // TIPO_MOVIMIENTO ni por estado: se traen TODOS los movimientos.
    private const string SqlMovimientosDeDocumento =
        """
        SELECT
            movimiento      = m.movimiento,
            fecha           = m.fecha,
            tipo_movimiento = ISNULL(t.nombre_tipo, m.tipo_movimiento),
            factura         = m.factura,
            fiscal_factura  = f.fiscal,
            metodo_sat      = f.metodo_SAT,
            moneda          = LTRIM(RTRIM(ISNULL(m.moneda, ''))),
            importe         = m.importe,
            importe_me      = m.importe_me,
            impuesto        = m.impuesto,
            impuesto_me     = m.impuesto_me,
            retencion       = m.retencion,
            retencion_me    = m.retencion_me,
            estado_actual   = m.estado_actual,
            documento       = m.documento
        FROM      Movimientos_Clientes       m
        LEFT JOIN Tipos_Movimientos_Clientes t ON m.tipo_movimiento = t.tipo_movimiento
        LEFT JOIN Facturas_Clientes          f ON m.factura         = f.factura
        WHERE     m.documento = @folio
        ORDER BY  m.fecha, m.movimiento;
        """;

    /// <summary>
    /// Las sentencias de un comprobante con cabecera de factura (<c>Facturas_Clientes</c>) o de
    /// documento (<c>Documentos_Clientes</c>). Un traslado no tiene origen ERP y devuelve los
    /// vacíos; cualquier otro tipo no está soportado.
    /// </summary>
    internal static (string SqlCabecero, string SqlMovimientos) ConstruirSql(TipoComprobante tipo)
    {
        // The invoice header is the invoice row itself, so both its header and its movements are
        // keyed by the invoice folio.
        if (tipo == TipoComprobante.Factura)
            return (SqlCabeceroFactura, SqlMovimientosDeFactura);
        // Pago and Documento share the same statements and differ only in how the caller labels
        // them.
        if (tipo == TipoComprobante.Pago || tipo == TipoComprobante.Documento)
            return (SqlCabeceroDocumento, SqlMovimientosDeDocumento);
        if (tipo == TipoComprobante.Traslado)
            return (string.Empty, string.Empty);

        // Any value not listed above, including ones added to the enum later, throws rather than
        // running a query.
        throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado.");
    }

    /// <summary>
    /// Los campos de la cabecera de una FACTURA. El total de la factura sale en la moneda de
    /// la propia factura, MXP o ME.
    /// </summary>
    internal static IReadOnlyList<CampoErp> CabeceroFactura(DataRow f)
    {
        // Trimming happens in SQL as well as in `Texto`, so "MXP " still counts as pesos.
        var moneda = Texto(f, "moneda");
        // An empty currency counts as pesos, the same rule `MapearMovimiento` uses. This flag
        // picks `total` for MXP or blank, and `total_me` for any other currency, so the total is
        // shown in the invoice's own currency.
        bool mxp = moneda is "MXP" or "";

        // Field order here is the order shown on the panel.
        var campos = new List<CampoErp>
        {
            new("Cliente", Texto(f, "cliente_nombre")),
            new("RFC del cliente", Texto(f, "cliente_rfc")),
            new("Folio de cliente", Entero(f, "cliente")?.ToString("N0", CulturaMx) ?? string.Empty),
            new("Sucursal", Unir(Texto(f, "sucursal_nombre"), Texto(f, "sucursal"))),
            new("Estado en el ERP", Texto(f, "estado_actual")),
            new("Fecha de factura", Fecha(f, "fecha_factura")),
            new("Fecha del CFDI", Fecha(f, "fecha_cfdi")),
            new("Moneda", moneda),
            new("Tipo de cambio", Decimal(f, "tipo_cambio", 4)),
            new("Días de crédito", Entero(f, "dias_credito")?.ToString(CultureInfo.InvariantCulture) ?? string.Empty),
            new("¿De contado?", Bandera(f, "es_contado")),
            new("¿Es anticipo?", Bandera(f, "es_anticipo")),
            new("¿Sin detalles?", Bandera(f, "sin_detalles")),
            new("Orden de compra", Texto(f, "orden_compra")),
            new("Orden del cliente", Texto(f, "orden_cliente")),
            new("Subtotal (ERP)", Decimal(f, "subtotal", 2)),
            new("IVA (ERP)", Decimal(f, "iva", 2)),
            new("Total (ERP)", Decimal(f, mxp ? "total" : "total_me", 2))
        };

        // Only a positive folio is shown as a re-invoice source. Null or zero adds no field.
        if (Entero(f, "continuacion_de") is { } origen && origen > 0)
            campos.Add(new CampoErp("Refactura a (folio)", origen.ToString("N0", CulturaMx)));

        // This compares against the text that `Bandera` produces, so both must keep the same "Sí"
        // spelling. The cancellation date is shown only when the flag is true, and may be empty if
        // the date is null.
        if (Bandera(f, "cancelada") == "Sí")
            campos.Add(new CampoErp("Cancelada en el ERP", Fecha(f, "fecha_cancelacion")));

        return campos;
    }

    /// <summary>Une <i>sucursal + su número</i>; si uno de los dos falta, queda el otro.</summary>
    private static string Unir(string a, string b) =>
        string.IsNullOrWhiteSpace(b) ? a :
        string.IsNullOrWhiteSpace(a) ? b :
        a + " · " + b;

    /// <summary>
    /// Los campos de la cabecera de un PAGO o un DOCUMENTO. Se incluyen todos los totales
    /// (importe, impuesto, retención), porque en un documento sí nos sirven para comparar.
    /// </summary>
    internal static IReadOnlyList<CampoErp> CabeceroDocumento(DataRow d)
    {
        // This is shown only as text. The choice between pesos and foreign-currency sums was
        // already made in SQL.
        var moneda = Texto(d, "moneda");

        // The totals are already in the document's currency, because the header SQL picks the MXP
        // or _ME sums from the document's currency. Cancelled movements are left out of them.
        var campos = new List<CampoErp>
        {
            new("Cliente", Texto(d, "cliente_nombre")),
            new("RFC del cliente", Texto(d, "cliente_rfc")),
            new("Folio de cliente", Entero(d, "cliente")?.ToString("N0", CulturaMx) ?? string.Empty),
            new("Sucursal", Unir(Texto(d, "sucursal_nombre"), Texto(d, "sucursal"))),
            new("Tipo de documento", Texto(d, "tipo_documento")),
            new("Tipo de movimiento", Texto(d, "tipo_movimiento")),
            new("Folio fiscal del ERP", Texto(d, "fiscal")),
            new("Estado en el ERP", Texto(d, "estado_actual")),
            new("Fecha del documento", Fecha(d, "fecha_documento")),
            new("Fecha del CFDI", Fecha(d, "fecha_cfdi")),
            new("Moneda", moneda),
            new("Tipo de cambio", Decimal(d, "tipo_cambio", 4)),
            new("Facturas que afecta", Entero(d, "facturas")?.ToString("N0", CulturaMx) ?? string.Empty),
            new("Importe", Decimal(d, "importe", 2)),
            new("Impuesto", Decimal(d, "impuesto", 2)),
            new("Retención", Decimal(d, "retencion", 2)),
            new("Formas de pago", Texto(d, "formas_pago"))
        };

        // El TOTAL del documento: importe + impuesto, MENOS la retención. Se añade sólo cuando
        // no es cero y difiere del importe: si coincide, sería un rubro repetido.
        var total = Suma(d, "importe") + Suma(d, "impuesto") - Suma(d, "retencion");
        // `Suma` reads a null as zero, so the total is always computable. For example, importe
        // 1,000.00 + impuesto 160.00 - retención 0 gives 1,160.00, which is added. With importe
        // 1,000.00, impuesto 160.00 and retención 160.00 the total equals the importe, so no extra
        // field is added. A zero total is never added either.
        if (total != 0 && total != Suma(d, "importe"))
            campos.Add(new CampoErp("Total del documento", total.ToString("N2", CulturaMx)));

        return campos;
    }

    // Movimientos ERP -> modelo. En una MONEDA EXTRANJERA el ERP captura el importe original en
    // _ME y el pesificado en la columna sin sufijo: mostramos el original. Si la moneda del
    // movimiento es MXP (o viene vacía), va el sin sufijo.
    internal static MovimientoErp MapearMovimiento(DataRow m)
    {
        // The currency is trimmed in both the SQL and `Texto`, so padded values still match "MXP".
        var moneda = Texto(m, "moneda");
        // A blank currency on a movement is treated as MXP, so the amounts without the _ME suffix
        // are shown. Any other code selects the _ME columns. This means a single document can show
        // mixed currencies across its movements.
        bool mxp = moneda is "MXP" or "";

        return new MovimientoErp(
            Entero(m, "movimiento") ?? 0,
            Fecha(m, "fecha"),
            Texto(m, "tipo_movimiento"),
            Entero(m, "factura") is { } factura && factura > 0 ? Entero(m, "factura") : null,
            Texto(m, "fiscal_factura"),
            Texto(m, "metodo_sat"),
            Decimal(m, mxp ? "importe" : "importe_me", 2),
            Decimal(m, mxp ? "impuesto" : "impuesto_me", 2),
            Decimal(m, mxp ? "retencion" : "retencion_me", 2),
            Texto(m, "estado_actual"));
    }

    /// <summary>
    /// Every reader checks that the column exists first. This lets the same helpers serve both
    /// header shapes, and a missing column yields an empty value instead of an exception. `Texto`
    /// also trims, so padded CHAR columns compare cleanly against "MXP".
    /// </summary>
    private static string Texto(DataRow f, string col)
        => f.Table.Columns.Contains(col) && f[col] != DBNull.Value ? f[col].ToString()?.Trim() ?? string.Empty : string.Empty;

    /// <summary>
    /// The value is converted with `Convert.ToInt32`, so any numeric column type is accepted as
    /// long as it fits in an int.
    /// </summary>
    private static int? Entero(DataRow f, string col)
        => f.Table.Columns.Contains(col) && f[col] != DBNull.Value ? Convert.ToInt32(f[col]) : null;

    /// <summary>
    /// Unlike `Decimal`, this returns 0 for a missing or null value, so it can be used in
    /// arithmetic. It should not be used for display.
    /// </summary>
    private static decimal Suma(DataRow f, string col)
        => f.Table.Columns.Contains(col) && f[col] != DBNull.Value ? Convert.ToDecimal(f[col]) : 0m;

    /// <summary>
    /// Null gives an empty string rather than "0.00", so the panel can tell a blank apart from a
    /// zero. Grouping and the decimal mark follow es-MX.
    /// </summary>
    private static string Decimal(DataRow f, string col, int decimales)
        => f.Table.Columns.Contains(col) && f[col] != DBNull.Value
            ? Convert.ToDecimal(f[col]).ToString("N" + decimales, CulturaMx)
            : string.Empty;

    /// <summary>
    /// An empty string means unknown, which is distinct from "No".
    /// </summary>
    private static string Bandera(DataRow f, string col)
        => f.Table.Columns.Contains(col) && f[col] != DBNull.Value
            ? (Convert.ToBoolean(f[col]) ? "Sí" : "No")
            : string.Empty;

    private static string Fecha(DataRow f, string col)
    {
        // Both a missing column and a null value give an empty date.
        if (!f.Table.Columns.Contains(col) || f[col] == DBNull.Value)
            return string.Empty;

        // Only date components are read, with no time zone conversion.
        var valor = Convert.ToDateTime(f[col]);
        // Month abbreviations come from the fixed `Meses` array rather than from `CulturaMx`, so
        // the text does not depend on culture data. For example, day 5 of month 3 renders as "05
        // Mar" plus the four-digit year.
        var fecha = $"{valor.Day:00} {Meses[valor.Month - 1]} {valor.Year:0000}";
        // The time is appended only when it is not exactly midnight. A value stored with a 00:00
        // time therefore looks like a plain date.
        return valor.TimeOfDay == TimeSpan.Zero ? fecha : $"{fecha} {valor.Hour:00}:{valor.Minute:00}";
    }

    public SqlRepositorioDatosErp(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        // Both dependencies are required, and a null one fails here rather than on first use.
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);

        _conexion = conexion;
        // `Value` is read once, so later changes to the options do not affect this instance.
        _opciones = opciones.Value;
    }

    /// <inheritdoc />
    public async Task<DatosErpComprobante?> ObtenerAsync(TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        var (sqlCabecero, sqlMovs) = ConstruirSql(tipo);
        // A traslado gets empty SQL from `ConstruirSql` and returns null here, before any
        // connection is opened.
        if (string.IsNullOrEmpty(sqlCabecero))
            return null;

        // Disposal closes this connection after both queries, including when the header is
        // missing.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);

        var cabecero = await Consultar(conexion, sqlCabecero, folio, ct).ConfigureAwait(false);
        // With no header row the result is null and the movements query never runs. Callers cannot
        // tell this apart from a traslado by the return value alone.
        if (cabecero.Rows.Count == 0)
            return null;

        // Any type reaching this point is Factura, Pago or Documento, because `ConstruirSql`
        // already returned early or threw for the rest. That is why the else branch can assume a
        // document header.
        var campos = tipo == TipoComprobante.Factura
            ? CabeceroFactura(cabecero.Rows[0])
            : CabeceroDocumento(cabecero.Rows[0]);

        // The second query reuses the same open connection. This works because `Consultar` fully
        // loads and disposes its reader before returning, so no two readers are open at once.
        var movs = await Consultar(conexion, sqlMovs, folio, ct).ConfigureAwait(false);
        // The list is sized to the row count, and no movements gives an empty list rather than
        // null.
        var lista = new List<MovimientoErp>(movs.Rows.Count);
        // Movements keep the SQL order by date and then movement number.
        foreach (DataRow m in movs.Rows)
            lista.Add(MapearMovimiento(m));

        // The folio echoed back is the requested one, not a value read from the database.
        return new DatosErpComprobante(tipo, folio, campos, lista);
    }

    private async Task<DataTable> Consultar(SqlConnection cn, string sql, int folio, CancellationToken ct)
    {
        await using var cmd = cn.CreateCommand();
        // Plain text commands are used, and the only variable input is the parameter.
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        // The timeout comes from options read once in the constructor and applies to each command
        // separately. Two queries can therefore take up to twice this value in total.
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        // The folio is always sent as a typed int parameter. Both statements for a type share the
        // same single @folio name.
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        var tabla = new DataTable();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // `Load` consumes the whole reader into memory. Rows are then mapped from the `DataTable`,
        // not streamed.
        tabla.Load(reader);
        return tabla;
    }
}
