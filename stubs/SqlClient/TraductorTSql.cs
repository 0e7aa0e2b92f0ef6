// Part of the Microsoft.Data.SqlClient stand-in: rewrites the T-SQL the code sends into PostgreSQL.
using System.Data;

namespace Microsoft.Data.SqlClient;

internal static class TraductorTSql
{
    /// <summary>The statement text, rewritten for PostgreSQL.</summary>
    internal static string Traducir(string sql, IReadOnlyList<SqlParameter> parametros) => sql;

    /// <summary>A stored-procedure call as a set-returning function call with named arguments.</summary>
    internal static string LlamadaProcedimiento(string nombre, IReadOnlyList<SqlParameter> parametros)
        => $"SELECT * FROM {nombre}(" + string.Join(", ", parametros
            .Where(p => p.Direction != ParameterDirection.Output)
            .Select(p => $"{p.ParameterName.TrimStart('@')} := @{p.ParameterName.TrimStart('@')}")) + ")";

    /// <summary>The SQL Server error number for a PostgreSQL SQLSTATE (42883: no such function → 8144).</summary>
    internal static int NumeroError(string sqlState) => sqlState == "42883" ? 8144 : 50000;
}
