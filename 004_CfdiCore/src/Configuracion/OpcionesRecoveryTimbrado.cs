using System.ComponentModel.DataAnnotations;

namespace Cfdi.Core.Configuracion;

/// <summary>
/// Opciones del recovery de timbrado.
/// </summary>
public sealed class OpcionesRecoveryTimbrado
{
    /// <summary>
    /// Si se enrolan en disco los timbrados pendientes. Default true.
    /// </summary>
    public bool EnrolarPendientesEnDisco { get; set; } = true;

    /// <summary>
    /// Techo, en segundos, del retardo entre reintentos de guardado. Default 15.
    /// </summary>
    [Range(1, int.MaxValue,
        ErrorMessage = "BudgetReintentoGuardadoSegundos debe ser >= 1.")]
    public int BudgetReintentoGuardadoSegundos { get; set; } = 15;
}
