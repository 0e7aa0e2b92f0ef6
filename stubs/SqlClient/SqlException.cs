// Stand-in for Microsoft.Data.SqlClient.SqlException: Number carries the SQL Server error number
// that the code checks (8144: too many arguments for a procedure).
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    internal SqlException(string message, int number, Exception? inner)
        : base(message, inner)
    {
        Number = number;
    }

    public int Number { get; }
}
