using Cfdi.Core.Sat;
using Cfdi.Core.Texto;

namespace Cfdi.Core.Timbrado;

/// <summary>
/// Ventana recomendada de servicio SAT/PAC para inferir un envío en vuelo vencido.
/// </summary>
public static class VentanaEnvioEnVuelo
{
    /// <summary>Margen de seguridad sobre la ventana total de red del PAC.</summary>
    public const int MargenSegundos = 60;

    /// <summary>
    /// Ventana de seguridad para un envío en vuelo. SAT, en la página del CFDI, indica que si no
    /// aparece en un minuto consulte nuevamente. Este valor agrega todo el presupuesto de
    /// network/spool del PAC y un minuto más; si el PAC no define techo, se usa el lease del ledger.
    /// </summary>
    public static int Segundos(Pac.OpcionesPacEdicom pac)
    {
        // A null options object falls back to the defaults of a fresh instance.
        var techo = pac?.TechoTotalSegundos ?? new Pac.OpcionesPacEdicom().TechoTotalSegundos;
        // A ceiling of zero or less means none is defined, so the ledger lease takes its place
        // before the margin is added.
        if (techo <= 0)
            techo = new OpcionesLedger().LeaseSegundos;
        return techo + MargenSegundos;
    }
}
