/*
 * Pins the user-facing texts: the pending-cancellations notice and the date shown with its time.
 */
using Cfdi.Supervisor.Forms;

namespace Cfdi.Supervisor.Tests;

public sealed class TextosTests
{
    [Fact]
    public void El_aviso_de_cancelaciones_omite_los_conteos_en_cero_y_da_la_espera_en_dos_unidades()
    {
        Assert.Equal("Sin cancelaciones pendientes", CancelacionesForm.TextoAviso(0, TimeSpan.FromHours(5), 0, 0));
        // The wait shows only its two largest units and truncates the rest: 5 h 7 min 30 s becomes
        // "5 h 7 min", and 2 d 4 h 59 min becomes "2 d 4 h". Counts of zero are left out.
        Assert.Equal("1 cancelación(es) pendiente(s) · la más antigua espera 5 h 7 min",
            CancelacionesForm.TextoAviso(1, new TimeSpan(5, 7, 30), 0, 0));
        Assert.Equal("3 cancelación(es) pendiente(s) · la más antigua espera 2 d 4 h · 1 por vencer en 24 h · 2 consulta(s) al SAT fallida(s)",
            CancelacionesForm.TextoAviso(3, new TimeSpan(2, 4, 59, 0), 1, 2));
    }

    [Fact]
    public void La_fecha_con_hora_va_en_espanol_a_24_horas()
        => Assert.Equal("05 May 2026 09:07", CambiarFechaDialog.FormatearConHora(new DateTime(2026, 5, 5, 9, 7, 45)));
}
