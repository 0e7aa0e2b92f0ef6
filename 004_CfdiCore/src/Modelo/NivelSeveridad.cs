namespace Cfdi.Core.Modelo;

/// <summary>
/// Severidad de una falla de regla. El orden importa: Advertencia &lt; Error &lt; Fatal.
/// </summary>
public enum NivelSeveridad
{
    Advertencia,
    Error,
    Fatal,
}
