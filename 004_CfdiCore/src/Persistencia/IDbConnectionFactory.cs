/*
 * Opens a SqlConnection asynchronously with the same shape as IConexionTenant, under a separate
 * contract.
 */
using Microsoft.Data.SqlClient;
namespace Cfdi.Core.Persistencia;
public interface IDbConnectionFactory
{
    Task<SqlConnection> AbrirAsync(CancellationToken ct = default);
}
