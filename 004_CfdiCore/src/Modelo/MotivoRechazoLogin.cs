namespace Cfdi.Core.Modelo;

/// <summary>Por qué se rechazó un inicio de sesión contra los usuarios del ERP.</summary>
public enum MotivoRechazoLogin
{
    Ninguno,
    UsuarioNoExiste,
    UsuarioDadoDeBaja,
    ContrasenaIncorrecta,
    ErrorDeBaseDeDatos,
}
