using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// <see cref="IRepositorioErroresTimbrado"/> contra SQL Server.
/// </summary>
/// <remarks>
/// <para>
/// Cada fila de Errores_Timbrado lleva el <c>tipo_proceso</c> bajo el que se registró
/// (Cfdi.Core.Servicios.TipoProcesoErrores): un proceso lo escribe en plano y otro lo escribe
/// con una X delante, así que una lista de uno de los dos dejaría colgados los errores del
/// otro. Por eso la familia se expande a los dos valores del proceso.
/// </para>
/// <para>
/// Las tablas cambian de nombre con la familia y el detalle no es igual para todas.
/// </para>
/// </remarks>
public sealed class SqlRepositorioErroresTimbrado : IRepositorioErroresTimbrado
{
    /// <summary>Factura: facturas de clientes con su serie, receptor y total.</summary>
    private const string SqlFactura = """
        SELECT
            error            = et.error,
            folio            = et.folio,
            tipo_proceso     = et.tipo_proceso,
            clasificacion    = et.clasificacion,
            fecha_registro   = et.fecha_registro,
            errores          = et.errores,
            nombre_comercial = n.nombre_comercial,
            serie            = s.prefijo_folio_fiscal,
            receptor         = UPPER(ISNULL(c.nombre_cliente, '')),
            total            = CASE WHEN LTRIM(RTRIM(f.moneda)) = 'MXP' THEN f.total ELSE f.total_me END,
            moneda           = dbo.Nombre_Moneda_SAT(f.moneda)
        FROM      Errores_Timbrado    et
        JOIN      Facturas_Clientes   f   ON f.factura   = et.folio
        JOIN      Sucursales          s   ON f.sucursal  = s.sucursal
        JOIN      Nombres_Comerciales n   ON s.comercial = n.comercial
        LEFT JOIN Clientes            c   ON f.cliente   = c.cliente
        WHERE     RTRIM(et.tipo_proceso) IN (@plain, @x)
        AND       n.comercial = @comercial{0}
        ORDER BY  et.fecha_registro DESC;
        """;

    /// <summary>
    /// Pago y Documento: la misma tabla partida por el <c>tipo</c> del documento.
    /// </summary>
    private const string SqlDocumentos = """
        SELECT
            error            = et.error,
            folio            = et.folio,
            tipo_proceso     = et.tipo_proceso,
            clasificacion    = et.clasificacion,
            fecha_registro   = et.fecha_registro,
            errores          = et.errores,
            nombre_comercial = n.nombre_comercial,
            serie            = NULLIF(LTRIM(RTRIM(ISNULL(dc.fiscal, ''))), ''),
            receptor         = UPPER(ISNULL(c.nombre_cliente, '')),
            total            = CAST(0 AS DECIMAL(18,2)),
            moneda           = dbo.Nombre_Moneda_SAT(dc.moneda)
        FROM      Errores_Timbrado    et
        JOIN      Documentos_Clientes dc  ON dc.documento = et.folio
        JOIN      Sucursales          s   ON dc.sucursal  = s.sucursal
        JOIN      Nombres_Comerciales n   ON s.comercial  = n.comercial
        LEFT JOIN Clientes            c   ON dc.cliente   = c.cliente
        WHERE     RTRIM(et.tipo_proceso) IN (@plain, @x)
        AND       {0}
        AND       n.comercial = @comercial{1}
        ORDER BY  et.fecha_registro DESC;
        """;

    /// <summary>
    /// Traslados Especiales no trae serie, cliente ni total: la serie sale vacía, el receptor
    /// es el nombre comercial y el total, cero.
    /// </summary>
    private const string SqlTraslado = """
        SELECT
            error            = et.error,
            folio            = et.folio,
            tipo_proceso     = et.tipo_proceso,
            clasificacion    = et.clasificacion,
            fecha_registro   = et.fecha_registro,
            errores          = et.errores,
            nombre_comercial = n.nombre_comercial,
            serie            = '',
            receptor         = UPPER(ISNULL(n.nombre_comercial, '')),
            total            = CAST(0 AS DECIMAL(18,2)),
            moneda           = 'XXX'
        FROM      Errores_Timbrado    et
        JOIN      Traslados_Timbrados t   ON t.traslado  = et.folio
        JOIN      Sucursales          s   ON t.sucursal  = s.sucursal
        JOIN      Nombres_Comerciales n   ON s.comercial = n.comercial
        WHERE     RTRIM(et.tipo_proceso) IN (@plain, @x)
        AND       n.comercial = @comercial{0}
        ORDER BY  et.fecha_registro DESC;
        """;

    /// <summary>
    /// Each fragment begins with a newline and the query's indentation, so the pieces can be joined
    /// and dropped into the placeholder before ORDER BY. The start date is inclusive and the end
    /// date is exclusive. For example, Desde = day 1 and Hasta = day 2 covers all of day 1 and
    /// nothing of day 2.
    /// </summary>
    private const string FiltroFechaDesde = "\n        AND       et.fecha_registro >= @desde";
    private const string FiltroFechaHasta = "\n        AND       et.fecha_registro <  @hasta";
    private const string FiltroFolio = "\n        AND       et.folio = @folio";

    /// <summary>
    /// El texto se busca dentro de la clasificación, en el SQL y no en la aplicación.
    /// El detalle de errores no se busca.
    /// </summary>
    private const string FiltroTexto = "\n        AND       RTRIM(et.clasificacion) LIKE '%' + @texto + '%'";

    /// <summary>
    /// This order decides which family comes first when two records share the same fecha_registro.
    /// </summary>
    private static readonly TipoComprobante[] TodasLasFamilias =
    {
        TipoComprobante.Factura,
        TipoComprobante.Pago,
        TipoComprobante.Traslado,
        TipoComprobante.Documento,
    };

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    public SqlRepositorioErroresTimbrado(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        // Both dependencies are required. The options are read once here, so changes made later
        // are not seen by this instance.
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);

        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// Textos de <c>tipo_proceso</c> con los que una familia se registra: en plano y con X.
    /// </summary>
    /// <remarks>
    /// Un proceso escribe en plano y otro pone una X delante, así que buscar sólo uno de los
    /// dos dejaría fuera los errores del otro.
    /// </remarks>
    internal static (string Plano, string ConX) TextosTipoProceso(TipoComprobante familia)
    {
        string plano = TipoProcesoErrores.Texto(familia);
        // The prefix is a single uppercase X added to the plain text. For example, a plain text
        // "T" also searches "XT". The SQL compares with RTRIM, so trailing padding in the column
        // doesn't stop a match.
        return (plano, "X" + plano);
    }

    /// <summary>
    /// Arma el SELECT de la familia: su tabla base con su filtro propio y los filtros pedidos.
    /// Internal para poder inspeccionar el SQL sin una conexión viva.
    /// </summary>
    internal static string ConstruirSql(TipoComprobante familia, bool conFiltroTexto,
        bool conFechaDesde = true, bool conFechaHasta = true, bool conFolio = false)
    {
        // Each fragment is added only when its value was given, and EjecutarSelect declares a
        // parameter under the same condition. Both sides must change together: a fragment without
        // its parameter fails in SQL Server with an undeclared variable.
        string filtros = (conFechaDesde ? FiltroFechaDesde : string.Empty)
                       + (conFechaHasta ? FiltroFechaHasta : string.Empty)
                       + (conFolio ? FiltroFolio : string.Empty)
                       + (conFiltroTexto ? FiltroTexto : string.Empty);

        // SqlDocumentos has two placeholders: {0} is the condition on dc.tipo and {1} is the extra
        // filters. The other templates have only {0}. Pago takes the rows whose tipo is 'Recibo de
        // Pago', and Documento takes the rest of that table, so a row of one tipo appears in only
        // one of the two.
        return familia switch
        {
            TipoComprobante.Factura   => string.Format(SqlFactura, filtros),
            TipoComprobante.Pago      => string.Format(SqlDocumentos, "dc.tipo = 'Recibo de Pago'", filtros),
            TipoComprobante.Documento => string.Format(SqlDocumentos, "dc.tipo <> 'Recibo de Pago'", filtros),
            TipoComprobante.Traslado  => string.Format(SqlTraslado, filtros),
            _ => throw new System.ArgumentOutOfRangeException(nameof(familia), familia, "Familia de comprobante no soportada."),
        };
    }

    /// <summary>
    /// Traduce una fila de la consulta al DTO e interpreta el tipo de proceso registrado.
    /// Internal por la misma razón que <see cref="ConstruirSql"/>.
    /// </summary>
    internal static ErrorTimbradoResumenDto MapearFila(DataRow fila, TipoComprobante familia)
    {
        // The raw value goes to MapeoTipoProceso untrimmed. Only the copy stored in the DTO is
        // trimmed.
        string tipoProceso = LeerTexto(fila, "tipo_proceso");
        var (tipo, esAnulacion) = MapeoTipoProceso.Interpretar(tipoProceso);

        return new ErrorTimbradoResumenDto(
            Error: System.Convert.ToInt32(fila["error"]),
            Folio: System.Convert.ToInt32(fila["folio"]),
            Tipo: tipo,
            EsCancelacion: esAnulacion,
            TipoProcesoTexto: tipoProceso.Trim(),
            NombreComercial: LeerTextoNulo(fila, "nombre_comercial"),
            Serie: LeerTextoNulo(fila, "serie"),
            Receptor: LeerTextoNulo(fila, "receptor"),
            Total: fila.Table.Columns.Contains("total") && fila["total"] != System.DBNull.Value
                ? System.Convert.ToDecimal(fila["total"])
                : 0m,
            Moneda: LeerTextoNulo(fila, "moneda") ?? string.Empty,
            FechaRegistro: System.Convert.ToDateTime(fila["fecha_registro"]),
            Clasificacion: LeerTextoNulo(fila, "clasificacion") ?? string.Empty,
            Mensaje: LeerTexto(fila, "errores"));
    }

    /// <summary>
    /// Texto de una columna tal como viene, o cadena vacía si la columna falta o es NULL.
    /// </summary>
    private static string LeerTexto(DataRow fila, string columna)
    {
        // A missing column and a NULL both come back as an empty string, never as null.
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == System.DBNull.Value)
        {
            return string.Empty;
        }

        return fila[columna].ToString() ?? string.Empty;
    }

    /// <summary>
    /// Texto recortado de una columna o <see langword="null"/> si la columna falta, es NULL
    /// o queda vacía.
    /// </summary>
    private static string? LeerTextoNulo(DataRow fila, string columna)
    {
        // Blank text is treated the same as NULL, so an empty serie or a receptor made only of
        // spaces ends up as null.
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == System.DBNull.Value)
        {
            return null;
        }

        string? texto = fila[columna].ToString()?.Trim();
        return string.IsNullOrEmpty(texto) ? null : texto;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ErrorTimbradoResumenDto>> BuscarAsync(
        FiltrosErroresTimbrado filtros,
        CancellationToken ct = default)
    {
        // With no family chosen, the four families are queried, one SELECT each, over the same
        // connection.
        TipoComprobante[] familias = filtros.Tipos is { Count: > 0 } elegidas
            ? elegidas.ToArray()
            : TodasLasFamilias;

        // Sin espacios por delante ni por detrás; un texto vacío no filtra.
        string? texto = string.IsNullOrWhiteSpace(filtros.TextoClasificacion)
            ? null
            : filtros.TextoClasificacion.Trim();

        var resultado = new List<ErrorTimbradoResumenDto>();

        // The connection is opened once and reused for every family. It is released when the
        // method ends, even if a query fails.
        await using SqlConnection conexion = await _conexion
            .AbrirAsync().ConfigureAwait(false);

        foreach (TipoComprobante familia in familias)
        {
            var (plano, conX) = TextosTipoProceso(familia);
            // The filter flags come from the same fields that EjecutarSelect checks, so the SQL
            // text and its parameters stay in step.
            string sql = ConstruirSql(familia, conFiltroTexto: texto is not null,
                conFechaDesde: filtros.FechaDesde is not null, conFechaHasta: filtros.FechaHasta is not null, conFolio: filtros.Folio is not null);

            DataTable tabla = await EjecutarSelect(conexion, sql, filtros.Comercial, plano, conX,
                filtros.FechaDesde?.ToDateTime(TimeOnly.MinValue), filtros.FechaHasta?.AddDays(1).ToDateTime(TimeOnly.MinValue), texto, filtros.Folio, ct).ConfigureAwait(false);

            foreach (DataRow fila in tabla.Rows)
            {
                resultado.Add(MapearFila(fila, familia));
            }
        }

        // Each query already comes back newest first, but when several families are combined the
        // list needs sorting again. OrderByDescending is a stable sort, so rows with the same date
        // keep the order of the families that were queried.
        return resultado
            .OrderByDescending(r => r.FechaRegistro)
            .ToList();
    }

    /// <summary>
    /// Corre la consulta de una familia con sus parámetros y devuelve las filas en una tabla.
    /// </summary>
    private async Task<DataTable> EjecutarSelect(SqlConnection conexion, string sql,
        int comercial, string plain, string conX, DateTime? desde, DateTime? hasta, string? texto,
        int? folio, CancellationToken ct)
    {
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        // The same timeout applies to each family's query on its own, not to the search as a
        // whole.
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        cmd.Parameters.Add(new SqlParameter("@comercial", SqlDbType.Int) { Value = comercial });
        cmd.Parameters.Add(new SqlParameter("@plain", SqlDbType.VarChar, 40) { Value = plain });
        cmd.Parameters.Add(new SqlParameter("@x", SqlDbType.VarChar, 40) { Value = conX });

        // Optional parameters are added only when they have a value, mirroring the flags that
        // ConstruirSql got from BuscarAsync.
        if (desde is not null)
        {
            cmd.Parameters.Add(new SqlParameter("@desde", SqlDbType.DateTime) { Value = desde.Value });
        }

        if (hasta is not null)
        {
            cmd.Parameters.Add(new SqlParameter("@hasta", SqlDbType.DateTime) { Value = hasta.Value });
        }

        if (folio is not null)
        {
            cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio.Value });
        }

        if (texto is not null)
        {
            cmd.Parameters.Add(new SqlParameter("@texto", SqlDbType.VarChar, 40) { Value = texto });
        }

        var tabla = new DataTable();
        await using var lector = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Load reads the whole reader before the method returns, so the next family can use the
        // same connection.
        tabla.Load(lector);
        return tabla;
    }
}
