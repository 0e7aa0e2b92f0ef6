namespace Cfdi.Cli.Actualizacion;

/// <summary>
/// Costura que encapsula Velopack: la puerta por la que <c>cfdi update</c> toca el
/// chequeo/descarga/apply, sustituible en tests.
/// </summary>
public interface IActualizadorVelopack
{
    /// <summary>
    /// Ejecuta una ronda de comprobación, descarga y aplicación. Devuelve la rama tomada junto con
    /// la versión involucrada y el motivo cuando los haya.
    /// </summary>
    /// <returns>Resultado clasificado con versión y motivo opcionales.</returns>
    Task<InformeUpdate> ActualizarAsync();
}
