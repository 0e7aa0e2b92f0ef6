namespace Cfdi.Core.Servicios;

/// <summary>
/// Fecha corta con el mes abreviado a tres letras en español.
/// </summary>
public static class FormatoFecha
{
    /// <summary>
    /// The index is Month - 1, and Month is always 1 to 12, so the lookup stays in range.
    /// </summary>
    private static readonly string[] Meses = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    /// <summary><c>03 Abr 2026</c> con el día a dos dígitos; <c>"—"</c> cuando la fecha falta.</summary>
    public static string Corto(DateTime? fecha) =>
        fecha is { } f ? $"{f.Day:D2} {Meses[f.Month - 1]} {f.Year}" : "—";
}
