using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Regla pura: ¿puede abrirse el diálogo «Timbrar selección» del menú?
/// </summary>
/// <remarks>
/// Cuando el bucle automático de timbrado está activo, el diálogo y el bucle pelearían el mismo
/// CFDI; por eso la primera compuerta es que el bucle esté detenido. Toda la lógica de
/// "¿se puede timbrar selección ahora?" vive aquí para que el comando WinForms quede como
/// delgado conector sin lógica duplicada.
/// </remarks>
public static class ReglasTimbrado
{
    /// <summary>
    /// True si el usuario puede abrir el diálogo «Timbrar selección»: el bucle automático de
    /// timbrado está detenido (<paramref name="servicioLocalActivo"/> false) y hay al menos un CFDI
    /// seleccionado, todos en estado LOCAL.
    /// </summary>
    /// <remarks>
    /// Casos:
    /// <list type="bullet">
    /// <item><description>Timbrador CORRIENDO → False: el diálogo timbraría en paralelo al
    /// bucle.</description></item>
    /// <item><description>selección NULL/VACÍA → False: el menú no debe abrir un diálogo para nada.</description></item>
    /// <item><description>selección → True SOLO si todas son <see cref="EstadoFiscalCfdi.SinTimbrar"/>.</description></item>
    /// </list>
    /// </remarks>
    /// <param name="seleccion">Selección actual del origen de datos (nullable: sin origen configurado
    /// no hay selección).</param>
    /// <param name="servicioLocalActivo">True = el bucle automático está timbrando.</param>
    public static bool PuedeTimbrar(IReadOnlyList<CfdiResumenDto>? seleccion, bool servicioLocalActivo)
    {
        // This is checked before the selection, so a running loop disables the command even when
        // the selection is valid.
        if (servicioLocalActivo)
        {
            return false; // Requisito: Timbrador detenido.
        }
        if (seleccion is null || seleccion.Count == 0)
        {
            return false; // Sin selección nada que timbrar.
        }

        // Unlike the date-change rule, any comprobante type is accepted here. Only the LOCAL state
        // matters.
        return seleccion.All(c => c.Estado == EstadoFiscalCfdi.SinTimbrar);
    }
}
