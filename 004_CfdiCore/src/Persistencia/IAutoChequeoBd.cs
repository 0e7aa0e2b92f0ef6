/*
 * Runs a database self-check asynchronously and reports the outcome as a ResultadoAutoChequeo.
 */
using Cfdi.Core.Configuracion;
namespace Cfdi.Core.Persistencia;
public interface IAutoChequeoBd
{
    Task<ResultadoAutoChequeo> VerificarAsync(CancellationToken ct = default);
}
