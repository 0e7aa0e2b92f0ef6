using System.Data;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System.Globalization;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Resuelve la empresa (clave de tenant) a la que pertenece un comprobante a partir de su origen en el
/// ERP. La clave es el campo <c>comercial</c> de la sucursal del comprobante en <c>Sucursales</c>.
/// </summary>
public sealed class SqlResolutorEmisor : IResolutorEmisor
{
    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    /// <param name="conexion">Conexión SQL multi-tenant.</param>
    /// <param name="opciones">Parámetros de acceso a datos; se usa <see cref="OpcionesBaseDatos.TimeoutSegundos"/>.</param>
    public SqlResolutorEmisor(IConexionTenant conexion, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// Origen de datos ERP de cada tipo de comprobante: tabla y campo que contiene el folio.
    /// </summary>
    internal static (string Tabla, string CampoFolio) MapearOrigen(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura   => ("Facturas_Clientes",   "factura"),
        TipoComprobante.Pago      => ("Documentos_Clientes", "documento"),
        TipoComprobante.Documento => ("Documentos_Clientes", "documento"),
        TipoComprobante.Traslado  => ("Traslados_Timbrados", "traslado"),
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo de comprobante no soportado."),
    };

    /// <inheritdoc/>
    public async Task<string?> ResolverClaveAsync(
        TipoComprobante tipo, int folio, CancellationToken ct = default)
    {
        // Throws ArgumentOutOfRangeException for any type outside the four mapped ones, before a
        // connection is opened.
        var (tabla, campoFolio) = MapearOrigen(tipo);

        // TOP 1 por robustez ante un folio repetido en varias sucursales.
        var sql =
            $"SELECT TOP 1 s.comercial " +
            $"FROM {tabla} x " +
            $"JOIN Sucursales s ON s.sucursal = x.sucursal " +
            $"WHERE x.{campoFolio} = @folio;";

        // The connection comes back already open, so it is disposed here rather than opened.
        var conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        // Declared before the command so the command is disposed first and the connection last.
        await using var _ = conexion;
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        // Applies the configured timeout to this query only.
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        cmd.Parameters.Add(new SqlParameter("@folio", SqlDbType.Int) { Value = folio });

        var valor = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalar yields null when no row matches and DBNull when the row exists but
        // comercial is NULL; both are treated as no tenant.
        if (valor is null || valor is DBNull)
        {
            return null; // folio inexistente
        }

        // Invariant culture keeps a numeric comercial key in the same text form on every machine.
        return Convert.ToString(valor, CultureInfo.InvariantCulture);
    }
}
