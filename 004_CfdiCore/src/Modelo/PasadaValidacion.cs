namespace Cfdi.Core.Modelo;

/// <summary>
/// Momento en que corre la validación: sobre el XML sin sellar, o sobre el XML ya sellado
/// (cuando las reglas del sello y del certificado pueden evaluarse).
/// </summary>
public enum PasadaValidacion
{
    PreSellado,
    PostSellado,
}
