using System.Text.Json.Serialization;

namespace Cfdi.Core.Catalogos;

/// <summary>
/// Registro del catálogo TasaOCuota: <c>impuesto</c>, <c>factor</c>,
/// <c>tipo</c> y los valores o el rango permitidos.
/// </summary>
internal sealed record EntradaTasaOCuota(
    [property: JsonPropertyName("impuesto")] string Impuesto,
    [property: JsonPropertyName("factor")] string Factor,
    [property: JsonPropertyName("tipo")] string Tipo,
    [property: JsonPropertyName("valores")] string[]? Valores = null,
    [property: JsonPropertyName("minimo")] string? Minimo = null,
    [property: JsonPropertyName("maximo")] string? Maximo = null);
