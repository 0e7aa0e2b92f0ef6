namespace Cfdi.Core.Recovery
{
    /// <summary>Resumen de un barrido de recuperación. El barrido nunca detiene todo el job por
    /// un solo comprobante problemático: se cuenta aquí y sigue.</summary>
    public sealed record ResumenScan(int Procesados, int YaPersistidos, int Recuperados, int FallidosPersistentes);
}
