namespace Cfdi.Core.Abstractions.Codigos;

/// <summary>Claves SAT de uso del CFDI (c_UsoCFDI).</summary>
public static class UsoCfdiSat
{
    public const string SinEfectosFiscales = "S01";
}
