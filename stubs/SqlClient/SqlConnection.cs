// Stand-in for Microsoft.Data.SqlClient.SqlConnection over an NpgsqlConnection.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
#if NETFRAMEWORK
    , IAsyncDisposable
#endif
{
    internal NpgsqlConnection Npgsql { get; }

    public SqlConnection(string connectionString)
    {
        Npgsql = new NpgsqlConnection(CadenaConexion.Traducir(connectionString));
    }

    public new SqlCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    public static void ClearPool(SqlConnection connection) => NpgsqlConnection.ClearPool(connection.Npgsql);

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => Npgsql.ConnectionString;
        set => Npgsql.ConnectionString = CadenaConexion.Traducir(value ?? string.Empty);
    }

    public override string Database => Npgsql.Database;
    public override string DataSource => Npgsql.DataSource;
    public override string ServerVersion => Npgsql.ServerVersion;
    public override ConnectionState State => Npgsql.State;

    public override void ChangeDatabase(string databaseName) => Npgsql.ChangeDatabase(databaseName);
    public override void Open() => Npgsql.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => Npgsql.OpenAsync(cancellationToken);
    public override void Close() => Npgsql.Close();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => throw new NotSupportedException("The code opens no transactions.");

    protected override void Dispose(bool disposing)
    {
        if (disposing) Npgsql.Dispose();
        base.Dispose(disposing);
    }

#if NETFRAMEWORK
    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
#else
    public override ValueTask DisposeAsync() => Npgsql.DisposeAsync();
#endif
}
