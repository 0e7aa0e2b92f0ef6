// Part of the PAC stand-in: a rejection answered as a SOAP fault, its code in the faultstring as
// "(NNN - texto)".
namespace ServidorPac;

/// <summary>Rechazo del PAC con su código de error.</summary>
public sealed class FaultPac(string codigo, string mensaje) : Exception($"({codigo} - {mensaje})")
{
    public string Codigo { get; } = codigo;
}
