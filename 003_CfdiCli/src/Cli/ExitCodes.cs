namespace Cfdi.Cli.Cli;

/// <summary>
/// Códigos de salida del proceso CLI; el sistema que lo invoca distingue los escenarios por
/// estos valores.
/// </summary>
public static class ExitCodes
{
    /// <summary>Éxito.</summary>
    public const int EXITOSO = 0;

    /// <summary>Error de parseo o argumentos inválidos.</summary>
    public const int ERROR_PARSEO = 2;

    /// <summary>El comprobante de origen no pasó la validación.</summary>
    public const int FALLO_VALIDACION = 10;

    /// <summary>No se pudo sellar el comprobante.</summary>
    public const int FALLO_SELLADO = 20;

    /// <summary>Fallo no recuperable del PAC.</summary>
    public const int FALLO_PAC = 30;

    /// <summary>Fallo de persistencia del diario.</summary>
    public const int FALLO_PERSISTENCIA = 40;

    /// <summary>Fallo persistente durante la recuperación.</summary>
    public const int FALLO_RECOVERY_PERSISTENTE = 41;

    /// <summary>El comprobante ya está timbrado.</summary>
    public const int YA_TIMBRADO = 42;

    /// <summary>Hay otro proceso trabajando la misma entrada.</summary>
    public const int EN_PROCESO = 43;

    /// <summary>La entrada requiere revisión.</summary>
    public const int REQUIERE_REVISION = 44;

    /// <summary>Hay una actualización en curso en la estación.</summary>
    public const int ACTUALIZACION_EN_CURSO = 45;

    /// <summary>Hay un ciclo en curso.</summary>
    public const int CICLO_EN_CURSO = 46;

    /// <summary>
    /// Error interno inesperado del proceso CLI.
    /// </summary>
    public const int ERROR_INTERNO = 99;
}
