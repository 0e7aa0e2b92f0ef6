/*
 * Loads a company's stamping configuration from Nombres_Comerciales, looked up either by
 * normalized RFC or by comercial id. Both public methods pass their SQL and a parameter callback
 * to EjecutarAsync. EjecutarAsync opens a tenant connection, loads the result into a DataTable and
 * returns null when nothing matches; otherwise it materializes only the first row. Materializar
 * requires certificate and key bytes and builds the certificate with CertificadoSello.DesdeBd. It
 * also fills the PAC credentials, output directory and production flag, while the business rules
 * are fixed defaults.
 */
using System.Data;
using Cfdi.Core.Configuracion;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

public sealed class SqlProveedorConfiguracionEmpresa : IProveedorConfiguracionEmpresa
{
    /// <summary>
    /// Proyección compartida: <c>rfc</c> canónico (<c>REPLACE(RTRIM(n.rfc), ' ', '')</c>),
    /// CER y KEY desde Nombres_Comerciales, contraseña de KEY, usuario/contraseña CFDI,
    /// ruta CFD y flag de producción.
    /// </summary>
    private const string SqlProyeccion = """
        SELECT
            rfc                = REPLACE(RTRIM(n.rfc), ' ', ''),
            archivo_CER        = n.archivo_CER,
            archivo_KEY        = n.archivo_KEY,
            contrasena_KEY     = n.contrasena_KEY,
            usuario_cfdi       = n.usuario_cfdi,
            contrasena_cfdi    = n.contrasena_cfdi,
            directorio_CFD     = n.directorio_CFD,
            en_produccion      = n.en_produccion
        FROM   Nombres_Comerciales n
        """;

    /// <summary>
    /// The filter compares against the same right-trimmed, space-stripped expression that it
    /// returns, so a stored 'ABC 010101 XYZ ' matches the parameter 'ABC010101XYZ'.
    /// </summary>
    internal const string SqlPorRfc = """
        SELECT
            rfc                = REPLACE(RTRIM(n.rfc), ' ', ''),
            archivo_CER        = n.archivo_CER,
            archivo_KEY        = n.archivo_KEY,
            contrasena_KEY     = n.contrasena_KEY,
            usuario_cfdi       = n.usuario_cfdi,
            contrasena_cfdi    = n.contrasena_cfdi,
            directorio_CFD     = n.directorio_CFD,
            en_produccion      = n.en_produccion
        FROM   Nombres_Comerciales n WHERE REPLACE(RTRIM(n.rfc), ' ', '') = @rfc;
        """;

    /// <summary>
    /// Looks up by the integer comercial key, the same value SqlListaEmpresasSupervision returns as
    /// Comercial.
    /// </summary>
    internal const string SqlPorComercial = """
        SELECT
            rfc                = REPLACE(RTRIM(n.rfc), ' ', ''),
            archivo_CER        = n.archivo_CER,
            archivo_KEY        = n.archivo_KEY,
            contrasena_KEY     = n.contrasena_KEY,
            usuario_cfdi       = n.usuario_cfdi,
            contrasena_cfdi    = n.contrasena_cfdi,
            directorio_CFD     = n.directorio_CFD,
            en_produccion      = n.en_produccion
        FROM   Nombres_Comerciales n WHERE n.comercial = @comercial;
        """;

    private readonly IConexionTenant _conexion;
    private readonly OpcionesBaseDatos _opciones;

    public SqlProveedorConfiguracionEmpresa(
        IConexionTenant conexion,
        IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(conexion);
        ArgumentNullException.ThrowIfNull(opciones);
        _conexion = conexion;
        _opciones = opciones.Value;
    }

    /// <summary>
    /// A null or blank RFC throws ArgumentException before any connection opens. Otherwise the RFC
    /// is upper-cased and trimmed before binding, so ' abc010101xyz ' is searched as
    /// 'ABC010101XYZ'.
    /// </summary>
    public Task<ConfiguracionEmpresa?> ObtenerAsync(string rfc, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rfc);
        return EjecutarAsync(SqlPorRfc, cmd =>
        {
            cmd.Parameters.Add(new SqlParameter("@rfc", SqlDbType.VarChar, 16)
            {
                Value = rfc.ToUpperInvariant().Trim(),
            });
        }, ct);
    }

    /// <summary>
    /// The comercial value is not validated; an id with no matching row simply yields null.
    /// </summary>
    public Task<ConfiguracionEmpresa?> ObtenerPorComercialAsync(
        int comercial,
        CancellationToken ct = default)
    {
        return EjecutarAsync(SqlPorComercial, cmd =>
        {
            cmd.Parameters.Add(new SqlParameter("@comercial", SqlDbType.Int) { Value = comercial });
        }, ct);
    }

    /// <summary>
    /// The callback must add the parameters that the given SQL references. The connection, command
    /// and reader live only for this call.
    /// </summary>
    private async Task<ConfiguracionEmpresa?> EjecutarAsync(
        string sql,
        Action<SqlCommand> agregarParametros,
        CancellationToken ct)
    {
        await using SqlConnection conexion = await _conexion.AbrirAsync(ct).ConfigureAwait(false);
        await using var cmd = conexion.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;
        cmd.CommandTimeout = _opciones.TimeoutSegundos;
        agregarParametros(cmd);

        DataTable tabla = new();
        await using (SqlDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            tabla.Load(reader);
        }

        // No match returns null rather than throwing. With several matches, only the first row
        // returned is used.
        if (tabla.Rows.Count == 0)
        {
            return null;
        }

        return Materializar(tabla.Rows[0]);
    }

    /// <summary>
    /// Throws InvalidOperationException when rfc or directorio_CFD is NULL, or when the certificate
    /// or the key is missing or empty. The key password, PAC user and PAC password default to empty
    /// strings when absent or NULL.
    /// </summary>
    private static ConfiguracionEmpresa Materializar(DataRow row)
    {
        string rfc = LeerString(row, "rfc");

        // The certificate is checked before the key, so a row missing both reports archivo_CER.
        byte[]? cer = LeerBytesNullable(row, "archivo_CER");
        if (cer is null)
        {
            throw new InvalidOperationException(
                $"Nombres_Comerciales para RFC '{rfc}' no tiene archivo_CER cargado.");
        }

        byte[]? llave = LeerBytesNullable(row, "archivo_KEY");
        if (llave is null)
        {
            throw new InvalidOperationException(
                $"Nombres_Comerciales para RFC '{rfc}' no tiene archivo_KEY cargado.");
        }

        string password = LeerStringOrEmpty(row, "contrasena_KEY");
        var certificado = CertificadoSello.DesdeBd(cer, llave, password);

        var credenciales = new CredencialesPac(
            Usuario: LeerStringOrEmpty(row, "usuario_cfdi"),
            Contrasena: LeerStringOrEmpty(row, "contrasena_cfdi"));

        // The rules are not read from the row: AgregarIvaCero is false and there are no severity
        // overrides.
        var reglas = new ReglasNegocioEmpresa(
            AgregarIvaCero: false,
            OverrideSeveridad: new Dictionary<string, Modelo.NivelSeveridad>());

        // GuardarPreTimbre is always false here, whatever the row holds.
        return new ConfiguracionEmpresa(
            Rfc: rfc,
            Certificado: certificado,
            Pac: credenciales,
            DirectorioSalida: LeerString(row, "directorio_CFD"),
            GuardarPreTimbre: false,
            EnProduccion: LeerBool(row, "en_produccion"),
            Reglas: reglas);
    }

    /// <summary>
    /// Unlike the readers in MapeoTraslado, a missing column is an error here, and only trailing
    /// whitespace is removed.
    /// </summary>
    private static string LeerString(DataRow row, string columna)
    {
        if (!row.Table.Columns.Contains(columna))
        {
            throw new InvalidOperationException(
                $"El resultset no contiene la columna '{columna}' esperada.");
        }

        object? valor = row[columna];
        if (valor is null || valor is DBNull)
        {
            throw new InvalidOperationException(
                $"La columna '{columna}' es NULL; se espera un valor.");
        }

        return valor.ToString()!.TrimEnd();
    }

    private static string LeerStringOrEmpty(DataRow row, string columna)
    {
        if (!row.Table.Columns.Contains(columna))
        {
            return string.Empty;
        }

        object? valor = row[columna];
        return valor is null || valor is DBNull ? string.Empty : valor.ToString()!.TrimEnd();
    }

    /// <summary>
    /// A missing column or a NULL value reads as false.
    /// </summary>
    private static bool LeerBool(DataRow row, string columna)
    {
        if (!row.Table.Columns.Contains(columna))
        {
            return false;
        }

        object? valor = row[columna];
        return valor is not null && valor is not DBNull && Convert.ToBoolean(valor);
    }

    /// <summary>
    /// An empty byte array is treated like NULL, so Materializar reports it as not loaded. A value
    /// of any other type throws, naming its runtime type.
    /// </summary>
    private static byte[]? LeerBytesNullable(DataRow row, string columna)
    {
        if (!row.Table.Columns.Contains(columna))
        {
            return null;
        }

        object? valor = row[columna];
        if (valor is null || valor is DBNull)
        {
            return null;
        }

        if (valor is byte[] bytes)
        {
            return bytes.Length > 0 ? bytes : null;
        }

        throw new InvalidOperationException(
            $"La columna '{columna}' no es byte[] (es {valor.GetType().Name}).");
    }
}
