namespace Cfdi.Core.Timbrado;

// Configuración del ledger crash-safe (sección Timbrado:Ledger).
public sealed class OpcionesLedger
{
    // Habilita el timbrado crash-safe. Si es false, se usa el ledger nulo (comportamiento previo).
    public bool Habilitado { get; init; } = true;

    // Tiempo de arrendamiento de un intento. Debe cubrir el tiempo del envío al PAC.
    public int LeaseSegundos { get; init; } = 180;
}
