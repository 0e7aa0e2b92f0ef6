namespace Cfdi.Core.Arranque;

/// <summary>
/// El archivo de arranque existe pero no se puede usar: está bloqueado, dañado o su
/// contraseña no se puede descifrar. La causa queda en <see cref="Exception.InnerException"/>.
/// </summary>
public sealed class ConfigArranqueInvalidaException : Exception
{
    public ConfigArranqueInvalidaException(string mensaje, Exception? causa = null)
        : base(mensaje, causa)
    {
    }
}
