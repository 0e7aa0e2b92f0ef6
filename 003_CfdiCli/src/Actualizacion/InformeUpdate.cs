namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Resultado de una ronda de <c>cfdi update</c>: qué pasó (<paramref name="Resultado"/>),
/// la versión involucrada en <paramref name="Version"/> —la descargada/aplicada, o la
/// última conocida si no hubo novedad— y un <paramref name="Motivo"/> legible.
/// </summary>
/// <remarks>
/// <paramref name="Version"/> y <paramref name="Motivo"/> son <see langword="null"/> cuando no
/// aplican (por ejemplo, sin novedad): es un dato de salida, no un contrato de entrada.
/// </remarks>
/// <param name="Resultado">Rama tomada entre sin novedad, diferido y aplicado.</param>
/// <param name="Version">Versión descargada/aplicada/última conocida, o <see langword="null"/>.</param>
/// <param name="Motivo">Explicación legible del resultado, o <see langword="null"/>.</param>
public sealed record InformeUpdate(ResultadoUpdate Resultado, string? Version, string? Motivo);
