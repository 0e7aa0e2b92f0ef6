namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Veredicto de reservar la compuerta: si este proceso avanza a invocar el apply de Velopack
/// —con la marca de apply en curso escrita— o la razón de la negativa.
/// </summary>
/// <param name="Concedida"><see langword="true"/> si la reserva se tomó y la marca quedó escrita.</param>
/// <param name="Motivo">Razón legible de la negativa, o <see cref="String.Empty"/> en el éxito.</param>
public sealed record ReservaAplicacion(bool Concedida, string Motivo);
