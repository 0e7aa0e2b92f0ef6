namespace Cfdi.Core.Pac;

/// <summary>
/// Resolución pura del permiso de producción a partir de la variable de entorno
/// CFDI_PERMITIR_PRODUCCION y del permiso configurado por el cliente.
/// </summary>
/// <remarks>
/// <para>Función pura (sin estado ni E/S).</para>
/// </remarks>
public static class GateProduccion
{
    /// <param name="envPermitirProduccion">Valor bruto de la variable de entorno.</param>
    /// <param name="configPermitirProduccion">Valor booleano configurado por el cliente.</param>
    /// <returns>True si la variable de entorno vale «1» o la configuración permite producción.</returns>
    public static bool Resolver(string? envPermitirProduccion, bool configPermitirProduccion) =>
        string.Equals(envPermitirProduccion, "1", StringComparison.Ordinal)
        || configPermitirProduccion;
}
