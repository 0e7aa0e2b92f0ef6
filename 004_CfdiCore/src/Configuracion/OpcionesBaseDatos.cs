namespace Cfdi.Core.Configuracion;

/// <summary>
/// Opciones de acceso a la base de datos.
/// </summary>
public sealed record OpcionesBaseDatos
{
    /// <summary>
    /// No default connection string is supplied, so database access has no usable value until
    /// configuration sets one.
    /// </summary>
    public string CadenaConexion { get; init; } = string.Empty;

    /// <summary>
    /// Timeout, en segundos, para comandos SQL individuales.
    /// 30 segundos por defecto.
    /// </summary>
    public int TimeoutSegundos { get; init; } = 30;
}
