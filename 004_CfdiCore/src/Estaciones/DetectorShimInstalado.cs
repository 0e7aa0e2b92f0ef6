namespace Cfdi.Core.Estaciones;

/// <summary>
/// Contrato de detecci?n del shim: se reconoce por su ProductName
/// (<see cref="MarcaProducto"/>).
/// </summary>
public static class DetectorShimInstalado
{
    public const string MarcaProducto = "CFDI Estacion (shim)";

    /// <summary>
    /// This is an exact ordinal match: a null name, different casing or extra whitespace returns
    /// false.
    /// </summary>
    public static bool EsNuestroShim(string? productName) =>
        string.Equals(productName, MarcaProducto, StringComparison.Ordinal);
}
