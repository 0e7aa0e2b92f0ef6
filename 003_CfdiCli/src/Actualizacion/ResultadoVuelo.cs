namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Veredicto de tomar el vuelo de una corrida: si la corrida puede avanzar, el recurso que mantiene
/// su vuelo registrado y, si no puede o el registro falló, la razón.
/// </summary>
/// <remarks>
/// <paramref name="Vuelo"/> es <see langword="null"/> cuando <paramref name="Permitido"/> es falso
/// o cuando no se pudo registrar el vuelo.
/// </remarks>
/// <param name="Permitido"><see langword="true"/> si la corrida avanza.</param>
/// <param name="Vuelo">Recurso del vuelo registrado, o <see langword="null"/>.</param>
/// <param name="Motivo">Razón legible de la negativa o del fallo, o <see cref="String.Empty"/> si el vuelo se tomó.</param>
public sealed record ResultadoVuelo(bool Permitido, IDisposable? Vuelo, string Motivo);
