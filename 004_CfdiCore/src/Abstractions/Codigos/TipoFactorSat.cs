namespace Cfdi.Core.Abstractions.Codigos;

/// <summary>Claves SAT de tipo de factor (c_TipoFactor).</summary>
public static class TipoFactorSat
{
    public const string Tasa = "Tasa";
}
