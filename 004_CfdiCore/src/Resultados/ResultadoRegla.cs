using Cfdi.Core.Modelo;

namespace Cfdi.Core.Resultados;

/// <summary>Resultado inmutable de evaluar una regla SAT.</summary>
public sealed record ResultadoRegla(
    string CodigoRegla,
    bool Pasa,
    NivelSeveridad Severidad,
    string? Mensaje = null,
    string? XPath = null,
    IReadOnlyDictionary<string, object>? Datos = null)
{
    /// <summary>
    /// A pass still carries a severity, Advertencia; consumers must check Pasa before reading
    /// Severidad.
    /// </summary>
    public static ResultadoRegla Ok(string codigoRegla) =>
        new(codigoRegla, true, NivelSeveridad.Advertencia);

    public static ResultadoRegla Falla(
        string codigoRegla,
        NivelSeveridad severidad,
        string mensaje,
        string? xpath = null,
        IReadOnlyDictionary<string, object>? datos = null) =>
        new(codigoRegla, false, severidad, mensaje, xpath, datos);

    /// <summary>
    /// Result for a rule whose evaluation threw. It is
    /// <see cref="NivelSeveridad.Fatal"/> and records the exception type.
    /// </summary>
    public static ResultadoRegla Excepcion(string codigoRegla, Exception ex) =>
        new(
            codigoRegla,
            false,
            NivelSeveridad.Fatal,
            "Excepción al evaluar la regla: " + ex.Message,
            Datos: new Dictionary<string, object>
            {
                ["tipoExcepcion"] = ex.GetType().FullName ?? "unknown",
            });
}
