// Stand-in for Microsoft.Data.SqlClient.SqlCommand: each execution builds an NpgsqlCommand from the
// T-SQL text after TraductorTSql rewrites it (a stored procedure becomes a function call) and
// copies output values back into the Output/InputOutput parameters.
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
#if NETFRAMEWORK
    , IAsyncDisposable
#endif
{
    private readonly SqlParameterCollection _parametros = new();

    public SqlCommand() { }

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText { get; set; } = string.Empty;
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new SqlConnection? Connection { get; set; }

    public new SqlParameterCollection Parameters => _parametros;

    protected override DbConnection? DbConnection
    {
        get => Connection;
        set => Connection = (SqlConnection?)value;
    }

    protected override DbParameterCollection DbParameterCollection => _parametros;
    protected override DbTransaction? DbTransaction { get; set; }

    protected override DbParameter CreateDbParameter() => new SqlParameter(string.Empty, SqlDbType.VarChar);

    public override void Cancel() { }
    public override void Prepare() { }

    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override object? ExecuteScalar() => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteReaderAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        using var cmd = Construir();
        if (!TieneSalidas())
        {
            return await Ejecutar(() => cmd.ExecuteNonQueryAsync(cancellationToken)).ConfigureAwait(false);
        }
        return await Ejecutar(async () =>
        {
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await CopiarSalidasAsync(reader, cancellationToken).ConfigureAwait(false);
            return reader.RecordsAffected;
        }).ConfigureAwait(false);
    }

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        using var cmd = Construir();
        return await Ejecutar(() => cmd.ExecuteScalarAsync(cancellationToken)).ConfigureAwait(false);
    }

    public new async Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken)
    {
        var cmd = Construir();
        var reader = await Ejecutar(() => cmd.ExecuteReaderAsync(cancellationToken)).ConfigureAwait(false);
        return new SqlDataReader(reader, cmd);
    }

    public new Task<SqlDataReader> ExecuteReaderAsync() => ExecuteReaderAsync(CancellationToken.None);

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

    private bool TieneSalidas()
        => _parametros.Lista.Any(p => p.Direction is ParameterDirection.Output or ParameterDirection.InputOutput);

    private NpgsqlCommand Construir()
    {
        var conexion = Connection ?? throw new InvalidOperationException("The command has no connection.");
        var texto = CommandType == CommandType.StoredProcedure
            ? TraductorTSql.LlamadaProcedimiento(CommandText, _parametros.Lista)
            : TraductorTSql.Traducir(CommandText, _parametros.Lista);
        var cmd = new NpgsqlCommand(texto, conexion.Npgsql) { CommandTimeout = CommandTimeout };
        foreach (var p in _parametros.Lista)
        {
            if (p.Direction == ParameterDirection.Output) continue;
            var tipo = Tipo(p.SqlDbType);
            cmd.Parameters.Add(new NpgsqlParameter(p.ParameterName.TrimStart('@'), tipo) { Value = Valor(p, tipo) });
        }
        return cmd;
    }

    /// <summary>
    /// Copies the first row's columns, by name, into the Output and InputOutput parameters; an
    /// Output parameter the call did not answer reads DBNull, as with SQL Server.
    /// </summary>
    private async Task CopiarSalidasAsync(NpgsqlDataReader reader, CancellationToken ct)
    {
        foreach (var p in _parametros.Lista.Where(p => p.Direction == ParameterDirection.Output)) p.Value = DBNull.Value;
        if (!await reader.ReadAsync(ct).ConfigureAwait(false)) return;
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var salida = _parametros.Lista.FirstOrDefault(p =>
                p.Direction is ParameterDirection.Output or ParameterDirection.InputOutput
                && string.Equals(p.ParameterName.TrimStart('@'), reader.GetName(i), StringComparison.OrdinalIgnoreCase));
            if (salida is not null) salida.Value = reader.GetValue(i);
        }
    }

    private async Task<T> Ejecutar<T>(Func<Task<T>> accion)
    {
        try
        {
            return await accion().ConfigureAwait(false);
        }
        catch (PostgresException ex)
        {
            var numero = TraductorTSql.NumeroError(ex.SqlState, CommandType == CommandType.StoredProcedure);
            throw new SqlException(ex.MessageText, numero, ex);
        }
    }

    /// <summary>
    /// The value as SqlClient sends it: null as DBNull, text cut to Size, a DateTime's ticks
    /// whatever its Kind.
    /// </summary>
    private static object Valor(SqlParameter p, NpgsqlDbType tipo)
    {
        var valor = p.Value;
        if (valor is null or DBNull) return DBNull.Value;
        if (valor is DateTime d) return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
        valor = tipo switch
        {
            NpgsqlDbType.Integer => Convert.ToInt32(valor, CultureInfo.InvariantCulture),
            NpgsqlDbType.Boolean => Convert.ToBoolean(valor, CultureInfo.InvariantCulture),
            NpgsqlDbType.Numeric => Convert.ToDecimal(valor, CultureInfo.InvariantCulture),
            NpgsqlDbType.Text => Convert.ToString(valor, CultureInfo.InvariantCulture)!,
            _ => valor,
        };
        if (valor is string s && p.Size > 0 && s.Length > p.Size) return s.Substring(0, p.Size);
        return valor;
    }

    private static NpgsqlDbType Tipo(SqlDbType tipo) => tipo switch
    {
        SqlDbType.Int or SqlDbType.SmallInt or SqlDbType.TinyInt => NpgsqlDbType.Integer,
        SqlDbType.BigInt => NpgsqlDbType.Bigint,
        SqlDbType.Bit => NpgsqlDbType.Boolean,
        SqlDbType.Decimal or SqlDbType.Money => NpgsqlDbType.Numeric,
        SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime or SqlDbType.Date => NpgsqlDbType.Timestamp,
        SqlDbType.VarBinary or SqlDbType.Binary or SqlDbType.Image => NpgsqlDbType.Bytea,
        _ => NpgsqlDbType.Text,
    };

#if NETFRAMEWORK
    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
#endif
}
