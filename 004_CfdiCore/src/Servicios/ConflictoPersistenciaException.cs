namespace Cfdi.Core.Servicios;

/// <summary>
/// El folio ya tiene guardado un UUID distinto del que se intenta persistir.
/// </summary>
public sealed class ConflictoPersistenciaException : Exception
{
    public ConflictoPersistenciaException(string mensaje)
        : base(mensaje)
    {
    }
}
