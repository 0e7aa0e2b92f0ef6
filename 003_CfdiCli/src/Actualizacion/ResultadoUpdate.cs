namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Rama tomada por una ronda de <c>cfdi update</c>.
/// </summary>
public enum ResultadoUpdate
{
    /// <summary>No hay versión nueva.</summary>
    SinNovedad = 0,

    /// <summary>Se descargó una versión pero no se aplicó.</summary>
    Diferido = 1,

    /// <summary>Se descargó y aplicó una versión.</summary>
    Aplicado = 2,
}
