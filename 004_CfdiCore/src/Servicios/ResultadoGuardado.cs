namespace Cfdi.Core.Servicios;

/// <summary>
/// Resultado de persistir un CFDI en la BD del cliente. Reemplaza el patrón previo de "devuelve
/// null en silencio = exitoso", que ocultaba fallos por upsert duplicado o errores genéricos de la
/// ADO.NET en lugar de mostrar al usuario un mensaje útil.
/// </summary>
/// <param name="Estado">Resultado del intento.</param>
/// <param name="MensajeError">
/// Texto orientado al usuario (no la traza técnica) cuando <see cref="Estado"/> no es
/// <see cref="EstadoGuardado.Exitoso"/>. <c>null</c> en el caso exitoso.
/// </param>
public sealed record ResultadoGuardado(EstadoGuardado Estado, string? MensajeError = null);
