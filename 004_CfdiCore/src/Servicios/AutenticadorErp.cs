using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Autenticador con &quot;clave + contraseña&quot; sobre el padrón de usuarios del ERP — ver
/// <see cref="IAutenticadorErp"/>.
/// <para>
/// Rechaza claves inexistentes, usuarios dados de baja y contraseñas que no coinciden con la
/// contraseña descifrada del padrón. Si la consulta a la base falla, el rechazo se marca como
/// error de base de datos.
/// </para>
/// <para>
/// La clave es numérica. El nombre que se devuelve en el resultado es el nombre completo del
/// usuario tal cual sale de la base.
/// </para>
/// <para>
/// Los mensajes de <see cref="ILogger"/> se escriben en español (es-MX).
/// </para>
/// </summary>
public sealed class AutenticadorErp : IAutenticadorErp
{
    private readonly IRepositorioUsuarioErp _repo;
    private readonly ILogger<AutenticadorErp> _log;

    public AutenticadorErp(IRepositorioUsuarioErp repo, ILogger<AutenticadorErp> log)
    {
        ArgumentNullException.ThrowIfNull(repo);
        ArgumentNullException.ThrowIfNull(log);
        _repo = repo;
        _log = log;
    }

    public async Task<ResultadoAutenticacion> AutenticarAsync(
        int clave, string contrasena, CancellationToken ct = default)
    {
        // Blank or whitespace-only passwords are rejected before the database is queried, and they
        // report the same reason as a wrong password.
        if (string.IsNullOrWhiteSpace(contrasena))
            return Incorrecta;

        UsuarioErp? usuario;
        try
        {
            usuario = await _repo.ObtenerPorClaveAsync(clave, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates rather than being logged and reported as a database error by
            // the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Login: no se pudo consultar el padrón del ERP para la clave {Clave}.", clave);
            return new ResultadoAutenticacion(false, null, MotivoRechazoLogin.ErrorDeBaseDeDatos);
        }

        if (usuario is null)
        {
            _log.LogWarning("Login rechazado: la clave {Clave} no existe en el padrón del ERP.", clave);
            return new ResultadoAutenticacion(false, null, MotivoRechazoLogin.UsuarioNoExiste);
        }

        // A deactivated user is rejected before the stored password is decrypted or compared.
        if (!usuario.EstaActivo)
        {
            var fecha = FormatoFecha.Corto(usuario.FechaBaja);
            _log.LogWarning(
                "Login rechazado: la clave {Clave} está dada de baja desde {Fecha}.",
                clave, fecha);
            return new ResultadoAutenticacion(false, null, MotivoRechazoLogin.UsuarioDadoDeBaja);
        }

        var desencriptada = DesencriptadorContrasenaErp.Descifrar(usuario.ContrasenaCifrada);
        // Ordinal comparison: every character must match exactly, including case.
        if (!string.Equals(desencriptada, contrasena, StringComparison.Ordinal))
        {
            _log.LogWarning("Login rechazado: contraseña incorrecta para la clave {Clave}.", clave);
            return Incorrecta;
        }

        _log.LogInformation("Login aceptado para la clave {Clave} ({Nombre}).", clave, usuario.Nombre);
        return new ResultadoAutenticacion(true, usuario.Nombre, MotivoRechazoLogin.Ninguno);
    }

    /// <summary>
    /// One shared instance serves both the blank-password and mismatch paths, so callers cannot
    /// tell them apart.
    /// </summary>
    private static readonly ResultadoAutenticacion Incorrecta =
        new(false, null, MotivoRechazoLogin.ContrasenaIncorrecta);
}
