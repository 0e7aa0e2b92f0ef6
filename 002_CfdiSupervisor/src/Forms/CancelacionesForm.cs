namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Pantalla de seguimiento de cancelaciones. Por ahora sólo el texto del aviso que la ventana
/// principal pinta tras cada ciclo del monitor; la pantalla misma aún no se abre
/// (<see cref="MainForm"/> lo avisa).
/// </summary>
internal sealed class CancelacionesForm : Form
{
    /// <summary>
    /// Aviso de las cancelaciones pendientes: cuántas hay, cuánto lleva esperando la más antigua,
    /// cuántas vencen pronto y en cuántas falló la consulta al SAT. Los conteos en cero se omiten.
    /// </summary>
    public static string TextoAviso(int pendientes, TimeSpan? maxEspera, int porVencer, int fallidos)
    {
        var partes = new List<string>
        {
            pendientes == 0 ? "Sin cancelaciones pendientes" : $"{pendientes:N0} cancelación(es) pendiente(s)",
        };
        if (pendientes > 0 && maxEspera is { } espera)
        {
            partes.Add("la más antigua espera " + Duracion(espera));
        }

        if (porVencer > 0)
        {
            partes.Add($"{porVencer:N0} por vencer en 24 h");
        }

        if (fallidos > 0)
        {
            partes.Add($"{fallidos:N0} consulta(s) al SAT fallida(s)");
        }

        return string.Join(" · ", partes);
    }

    // "3 d 4 h", "5 h 12 min" or "12 min": the two largest units are enough for an operator.
    private static string Duracion(TimeSpan t)
    {
        if (t.TotalDays >= 1)
        {
            return $"{(int)t.TotalDays} d {t.Hours} h";
        }

        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{Math.Max(0, (int)t.TotalMinutes)} min";
    }
}
