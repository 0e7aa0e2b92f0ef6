/*
 * Opens a SqlConnection asynchronously and honors the cancellation token that is passed in.
 */
using Microsoft.Data.SqlClient;
namespace Cfdi.Core.Persistencia;
public interface IConexionTenant
{
    Task<SqlConnection> AbrirAsync(CancellationToken ct = default);
}
