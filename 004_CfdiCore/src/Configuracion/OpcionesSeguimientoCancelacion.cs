namespace Cfdi.Core.Configuracion;

/// <summary>
/// Opciones del seguimiento de cancelaciones aceptadas por el SAT.
/// </summary>
public sealed class OpcionesSeguimientoCancelacion
{
    /// <summary>
    /// Defaults to on.
    /// </summary>
    public bool Habilitado { get; init; } = true;

    /// <summary>
    /// Kept as a const so the default can be used where a compile-time constant is required.
    /// </summary>
    public const int IntentosConfirmacionFallidosParaAbandonarDefault = 3;

    /// <summary>
    /// Ciclos de gracia tras un fallo de confirmación antes de abandonar.
    /// </summary>
    public int CiclosDeGracia { get; init; } = 2;

    /// <summary>
    /// Confirmaciones fallidas consecutivas antes de rendirse.
    /// </summary>
    public int IntentosConfirmacionFallidosParaAbandonar { get; init; } = IntentosConfirmacionFallidosParaAbandonarDefault;

    /// <summary>
    /// Defaults to 30 minutes between follow-up cycles.
    /// </summary>
    public int MinutosEntreCiclos { get; init; } = 30;
}
