using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementa <see cref="IRepositorioFechaCfdi"/> sobre SQL Server.
///
/// Cada tipo de comprobante vive en una tabla distinta y la fecha timbrada en
/// una columna con nombre diferente: Facturas_Clientes.fecha_cfdi,
/// Documentos_Clientes.fecha_CFDI. Por eso <see cref="ConstruirSql"/> elige la
/// sentencia completa y no solo el nombre de la columna.
/// </summary>
/// <remarks>
/// <para>
/// SEGURIDAD: el nombre de tabla y las columnas NUNCA vienen de entrada de
/// usuario. Esta clase no concatena ningún dato externo en el texto SQL: el
/// folio, el RFC y la fecha viajan siempre como parámetros (<c>@folio</c>,
/// <c>@rfc</c>, <c>@nueva</c>). Mantener así este invariante.
/// </para>
/// <para>
/// El RFC se normaliza eliminando espacios antes de pasarse como parámetro;
/// el almacén puede guardar el RFC con espacios intercalados y la
/// comparación debe ser robusta a ese detalle.
/// </para>
/// </remarks>
public sealed class SqlRepositorioFechaCfdi : IRepositorioFechaCfdi
{
    // === SQL base para Factura y Documento ===================================
    // La fecha del CFDI vive en el encabezado del comprobante:
    //   Facturas_Clientes.fecha_cfdi   -- Factura
    //   Documentos_Clientes.fecha_CFDI -- Documento
    // El WHERE exige el folio. El EXISTS valida que el RFC del nombre
    // comercial de la sucursal coincida con el RFC indicado.
    private const string SqlFactura =
        "UPDATE f SET f.fecha_cfdi = @nueva\r\n" +
        "FROM   Facturas_Clientes f\r\n" +
        "WHERE  f.factura = @folio\r\n" +
        "AND    EXISTS (SELECT 1 FROM Sucursales s\r\n" +
        "               JOIN Nombres_Comerciales n ON s.comercial = n.comercial\r\n" +
        "               WHERE s.sucursal = f.sucursal\r\n" +
        "               AND   REPLACE(n.RFC, ' ', '') = @rfc);";

    /// <summary>
    /// Same filter as SqlFactura. Only the table, the folio column and the date column's name
    /// differ.
    /// </summary>
    private const string SqlDocumento =
        "UPDATE dc SET dc.fecha_CFDI = @nueva\r\n" +
        "FROM   Documentos_Clientes dc\r\n" +
        "WHERE  dc.documento = @folio\r\n" +
        "AND    EXISTS (SELECT 1 FROM Sucursales s\r\n" +
        "               JOIN Nombres_Comerciales n ON s.comercial = n.comercial\r\n" +
        "               WHERE s.sucursal = dc.sucursal\r\n" +
        "               AND   REPLACE(n.RFC, ' ', '') = @rfc);";

    // === SQL para tipo P (Pago) ==============================================
    // Fecha del CFDI en Documentos_Clientes.fecha_CFDI.
    // Guard: solo se actualiza si la expresión de SqlFechaDepositoDominante
    // no es NULL.
    private static readonly string SqlPago =
        "UPDATE dc SET dc.fecha_CFDI = @nueva\r\n" +
        "FROM   Documentos_Clientes dc\r\n" +
        "WHERE  dc.documento = @folio\r\n" +
        "AND    EXISTS (SELECT 1 FROM Sucursales s\r\n" +
        "               JOIN Nombres_Comerciales n ON s.comercial = n.comercial\r\n" +
        "               WHERE s.sucursal = dc.sucursal\r\n" +
        "               AND   REPLACE(n.RFC, ' ', '') = @rfc)\r\n" +
        "AND    " + SqlFechaDepositoDominante.Expresion("dc") + " IS NOT NULL;";

    // Dependencia: Cfdi.Core.Persistencia.SqlFechaDepositoDominante (expresión T-SQL compartida).

    // === Construcción del SQL según tipo =====================================

    /// <summary>
    /// Construye la sentencia SQL para el tipo indicado.
    ///
    /// El nombre de tabla viene del código fuente — NUNCA de entrada de
    /// usuario. Solo aceptan Factura, Documento y Pago.
    /// </summary>
    internal static string ConstruirSql(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura   => SqlFactura,
        TipoComprobante.Documento => SqlDocumento,
        TipoComprobante.Pago      => SqlPago,
        _ => throw new ArgumentOutOfRangeException(
                nameof(tipo), tipo,
                "Cambiar fecha_CFDI solo aplica a Factura, Documento y Pago."),
    };

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    /// <exception cref="ArgumentNullException">
    /// <paramref name="conexion"/> u <paramref name="opciones"/> es <see langword="null"/>.
    /// </exception>
    public SqlRepositorioFechaCfdi(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones)
    {
        // Null checks run before any field is assigned, so a half-built instance never escapes.
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);

        _conexion = conexion;
        // Options are read once here, so later changes to the timeout are not seen by this
        // instance.
        _opciones = opciones.Value;
    }

    /// <inheritdoc />
    public async Task<int> ActualizarFechaAsync(
        TipoComprobante tipo,
        int folio,
        string rfc,
        DateTime nuevaFecha,
        CancellationToken ct = default)
    {
        // The SQL is chosen before a connection is opened, so an unsupported type throws
        // ArgumentOutOfRangeException without touching the database.
        var sql = ConstruirSql(tipo);

        // Se eliminan espacios por robustez ante espacios intercalados
        // en el almacén.
        var rfcNormalizado = (rfc ?? string.Empty).Replace(" ", string.Empty);

        // Declared before the command, so it is disposed after the command at the end of the
        // method.
        await using var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = conexion.CreateCommand();

        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        // The timeout comes from configuration and applies to this statement only.
        cmd.CommandTimeout = _opciones.TimeoutSegundos;

        // SqlDbType.DateTime accepts only dates from 1753 onward and rounds the time to about 3
        // ms, so the stored value can differ slightly from nuevaFecha.
        cmd.Parameters.Add(new SqlParameter("@nueva", SqlDbType.DateTime)
        {
            Value = nuevaFecha,
        });
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int)
        {
            Value = folio,
        });
        // With an explicit size of 20, a longer normalized RFC is truncated to 20 characters when
        // sent. The server compares it against the column with spaces removed, so both sides are
        // space-free.
        cmd.Parameters.Add(new SqlParameter("@rfc", SqlDbType.VarChar, 20)
        {
            Value = rfcNormalizado,
        });

        // Returns the number of rows changed. 0 means no row matched the folio and RFC, or, for a
        // payment, there is no deposit date. More than one row can change if several rows share
        // the folio under sucursales with the same RFC.
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
