using System;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Configuracion;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Persistencia;

/// <summary>
/// Implementación de <see cref="IConexionTenant"/>:
/// 1) si el <see cref="IContextoConexionTenant"/> está sembrado con la cadena de la petición,
///    ésa manda; 2) si no, fallback a <c>OpcionesBaseDatos.CadenaConexion</c>.
/// </summary>
public sealed class ConexionTenant : IConexionTenant
{
    private readonly IContextoConexionTenant _ctx;
    private readonly OpcionesBaseDatos _opciones;

    public ConexionTenant(IContextoConexionTenant ctx, IOptions<OpcionesBaseDatos> opciones)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(opciones);
        _ctx = ctx;
        _opciones = opciones.Value;
    }

    /// <summary>Cadena efectiva: la del tenant si hay petición, si no la de opciones.</summary>
    internal string ResolverCadena()
    {
        // Once the context is seeded, the request string always wins. The configured string is
        // used only when nothing was seeded, for example outside a request.
        string cadena = _ctx.Sembrado ? _ctx.CadenaConexion : _opciones.CadenaConexion;
        if (string.IsNullOrWhiteSpace(cadena))
            throw new InvalidOperationException(
                "Sin conexión de cliente: ni el contexto del request ni OpcionesBaseDatos.CadenaConexion (BaseDatos:CadenaConexion) traen cadena.");
        return cadena;
    }

    public async Task<SqlConnection> AbrirAsync(CancellationToken ct = default)
    {
        string cadena = ResolverCadena();
        // The connection is created outside the try, so a malformed connection string throws
        // before there is anything to dispose.
        var cn = new SqlConnection(cadena);
        try
        {
            await cn.OpenAsync(ct).ConfigureAwait(false);
            return cn; // vivo hasta Dispose del llamador
        }
        catch
        {
            // If opening fails, the unopened connection is disposed before rethrowing, because the
            // caller never receives it to dispose.
            await cn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
