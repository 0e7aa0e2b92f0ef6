namespace Cfdi.Core.Servicios;
/// <summary>Veredicto de la verificación fiscal de un CFDI de salida.</summary>
public enum VeredictoCfdiFiscal
{
    /// <summary>El SAT lo confirma vigente.</summary>
    Vigente,
    /// <summary>El SAT confirmó que YA está cancelado.</summary>
    Cancelado,
    /// <summary>El SAT no pudo confirmarlo (red/rechazo/estado distinto).</summary>
    Indeterminado
}
