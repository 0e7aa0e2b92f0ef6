/*
 * Builds a service provider with the core's persistence registrations bound to the local ERP
 * database on port 55432. It first probes that port with a TCP connection, so a database that is
 * not running fails with instructions for starting it rather than inside a repository call.
 */
using System.Net.Sockets;
using Cfdi.Core;
using Cfdi.Core.Configuracion;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cfdi.Tests.Persistencia;

/// <summary>
/// The core's persistence as the programs register it, bound to the ERP database stand-in that
/// scripts/test.sh starts with scripts/db.sh.
/// </summary>
internal static class BaseDatosErp
{
    internal const string CadenaConexion = "Server=127.0.0.1,55432;Database=erp;User Id=cfdi;Password=cfdi";

    internal static IServiceProvider Servicios()
    {
        try
        {
            // The connection is opened and closed at once; only whether the port answers matters.
            using var sonda = new TcpClient("127.0.0.1", 55432);
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException(
                "The database stand-in is not up on 127.0.0.1:55432: run `bash scripts/db.sh start` " +
                "(scripts/test.sh does it before the tests).", ex);
        }
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["BaseDatos:CadenaConexion"] = CadenaConexion })
            .Build();
        var services = new ServiceCollection();
        // The open-generic registration gives every ILogger<T> a NullLogger<T>, so repositories
        // resolve without any logging setup.
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        services.AddCfdiCorePersistencia();
        services.Configure<OpcionesBaseDatos>(config.GetSection("BaseDatos"));
        // Each call builds a separate provider, so every test class instance gets its own
        // singletons.
        return services.BuildServiceProvider();
    }
}
