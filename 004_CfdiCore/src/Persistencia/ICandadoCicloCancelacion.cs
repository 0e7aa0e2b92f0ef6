namespace Cfdi.Core.Persistencia;
/// <summary>
/// Candado a nivel BD (sp_getapplock) que serializa el ciclo de cancelacion POR SUCURSAL/TENANT: dos
/// corridas del mismo tenant podrian llamar dos veces a ObtenerStatus/Cancelacion y generar acuses
/// duplicados o estados divergentes. Debe llamarse DESPUES del
/// <see cref="IContextoConexionTenant.Establecer"/> (vive en el BD de esa sucursal).
/// </summary>
public interface ICandadoCicloCancelacion
{
    /// <summary>
    /// Intenta tomar el candado para esta sucursal. Devuelve un handle que LIBERA (y cierra su conexion)
    /// al disponerse, o null si OTRA corrida de esta misma sucursal ya esta en curso (caller debe salirse
    /// sin ejecutar el ciclo).
    /// </summary>
    Task<IAsyncDisposable> IntentarTomarAsync(CancellationToken ct = default);
}
