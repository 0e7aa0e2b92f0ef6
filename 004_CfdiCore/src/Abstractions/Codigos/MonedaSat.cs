namespace Cfdi.Core.Abstractions.Codigos;

/// <summary>Claves SAT de moneda (c_Moneda).</summary>
public static class MonedaSat
{
    public const string MXN = "MXN";
    public const string XXX = "XXX";
}
