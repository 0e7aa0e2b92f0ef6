namespace Cfdi.Core.Abstractions.Codigos;

/// <summary>Claves SAT de impuesto (c_Impuesto).</summary>
public static class Tax
{
    public const string Iva = "002";
    public const string Ieps = "003";
}
